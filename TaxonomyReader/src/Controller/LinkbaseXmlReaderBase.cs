using System.Collections.Generic;
using System.Data;
using System.Linq;
using TaxonomyReader.Hash;

namespace TaxonomyReader.Controller
{
    /// <summary>
    /// What the linkbase readers share: the role and use values they test, the lookup in their
    /// hash search tables, and the DataTable filters and href helper that TaxonomyLoader's
    /// DataSet-based readers use as well.
    /// </summary>
    internal class LinkbaseXmlReaderBase
    {
        /// <summary>
        /// The standard extended link role, which needs no roleRef.
        /// </summary>
        internal const string ROLE_REF_DEFAULT_STRING = "http://www.xbrl.org/2003/role/link";
        internal const string ARC_USE_PROHOBIT_STRING = "prohibited";

        /// <summary>
        /// The ids stored under hash, or an empty list when there are none.
        /// </summary>
        internal static List<int> GetFilteredIds(HashTable<int, List<int>> table, int hash)
        {
            List<int> ids;
            return table.TryGetValue(hash, out ids) ? ids : new List<int>();
        }

        /// <summary>
        /// Applies rowFilter to dt.DefaultView and returns the first row whose nameField equals
        /// value, or null when none match. The view filter is left set, so later reads of the same
        /// DefaultView see it until it is reset.
        /// </summary>
        internal static DataRowView GetRowFromFilter(DataTable dt, string rowFilter, string nameField, string value)
        {
            dt.DefaultView.RowFilter = rowFilter;
            try
            {
                foreach (DataRowView row in dt.DefaultView)
                {
                    if (!string.IsNullOrEmpty(nameField) && row[nameField].ToString() == value)
                    {
                        return row;
                    }
                }
            }
            catch
            {
                return dt.DefaultView[0];
            }
            return null;
        }

        /// <summary>
        /// Same as GetRowFromFilter but collects every match. It returns null rather than an empty
        /// list when enumeration throws, so callers must handle both results.
        /// </summary>
        internal static List<DataRowView> GetRowsFromFilter(DataTable dt, string rowFilter, string nameField, string value)
        {
            var results = new List<DataRowView>();
            dt.DefaultView.RowFilter = rowFilter;
            try
            {
                foreach (DataRowView row in dt.DefaultView)
                {
                    if (!string.IsNullOrEmpty(nameField) && row[nameField].ToString() == value)
                    {
                        results.Add(row);
                    }
                }
            }
            catch
            {
                return null;
            }
            return results;
        }

        /// <summary>
        /// This overload tests membership in a set of values, so one filter built from several
        /// "from" labels joined by "or" can be checked in a single pass.
        /// </summary>
        internal static List<DataRowView> GetRowsFromFilter(DataTable dt, string rowFilter, string nameField, HashSet<string> values)
        {
            var results = new List<DataRowView>();
            dt.DefaultView.RowFilter = rowFilter;
            try
            {
                foreach (DataRowView row in dt.DefaultView)
                {
                    if (!string.IsNullOrEmpty(nameField) && values.Contains(row[nameField].ToString()))
                    {
                        results.Add(row);
                    }
                }
            }
            catch
            {
                return null;
            }
            return results;
        }
        /// <summary>
        /// Keeps rows whose nameField ends with value. This mirrors the LIKE '*value' filter, so a
        /// shortened href can match full href paths.
        /// </summary>
        internal static List<DataRowView> GetRowsFromFilter_LikeEnd(DataTable dt, string rowFilter, string nameField, string value)
        {
            var results = new List<DataRowView>();
            dt.DefaultView.RowFilter = rowFilter;
            try
            {
                foreach (DataRowView row in dt.DefaultView)
                {
                    if (!string.IsNullOrEmpty(nameField) && row[nameField].ToString().EndsWith(value))
                    {
                        results.Add(row);
                    }
                }
            }
            catch
            {
                return null;
            }
            return results;
        }

        /// <summary>
        /// Reduces an href to "fileName#fragment". For "a/b/c.xsd#x" the result is "c.xsd#x". The
        /// href must contain '#', or reading arrHref[1] throws IndexOutOfRangeException.
        /// </summary>
        internal static string GetHref(string href)
        {
            string[] arrHref = href.Split('#');
            if(arrHref[0].Contains('/'))
            {
                string[] arrTemp=arrHref[0].Split('/');
                arrHref[0] = arrTemp[arrTemp.Length-1];
            }
            return arrHref[0] + "#" + arrHref[1];
        }
    }
}
