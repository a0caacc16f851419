using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml;

namespace TaxonomyReader.Controller
{
    /// <summary>
    /// Reads one presentation linkbase into a DataSet and builds one PresentationLinkBO per
    /// extended link whose role has a roleRef or is the default role, with its trees of
    /// parent-child arcs.
    /// </summary>
    internal class PresentationLinkbaseXmlReader : LinkbaseXmlReaderBase, IDisposable
    {
        readonly string _presentationLinkPath;
        DataSet _dsPresLin;
        DataTable _mDtLoc, _mDtPresArc;

        internal PresentationLinkbaseXmlReader(string presentationLinkPath)
        {
            _presentationLinkPath = presentationLinkPath;
        }

        internal PresentationLinkbaseBO ReadPresentationLinkbase()
        {
            _dsPresLin = new DataSet();
            var readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
            using (XmlReader reader = XmlReader.Create(_presentationLinkPath, readerSettings))
            {
                // ReadXml infers one table per element name and relates each child row to its
                // presentationLink row through the presentationLink_id column used in the filters
                // below.
                _dsPresLin.ReadXml(reader);
            }
            var result = new PresentationLinkbaseBO { PresentationLinks = new List<PresentationLinkBO>() };
            _mDtLoc = _dsPresLin.Tables["loc"];
            _mDtPresArc = _dsPresLin.Tables["presentationArc"];
            DataTable roleRefs = _dsPresLin.Tables["roleRef"];
            // A file without links or arcs gives an empty PresentationLinks list, never null.
            if (_dsPresLin.Tables["presentationLink"] == null || _mDtPresArc == null)
                return result;
            foreach (DataRow row in _dsPresLin.Tables["presentationLink"].Rows)
            {
                int presLinkId = Convert.ToInt32(row["presentationLink_id"]);
                string role = row["role"].ToString();
                // The first roleRef whose roleURI equals the link role supplies the Href. With no
                // roleRef table at all, every role except the default one is skipped.
                DataRow roleRef = roleRefs?.Select("roleURI='" + role + "'").FirstOrDefault();
                if (roleRef == null && role != ROLE_REF_DEFAULT_STRING)
                    continue;
                var presLink = new PresentationLinkBO { ExtendedLinkRole = role, Href = roleRef?["href"].ToString(), Presentations = new List<PresentationBO>() };
                // The roots are the "from" labels that are never a "to" in the same link.
                DataRow[] arcs = _mDtPresArc.Select("presentationLink_id=" + presLinkId);
                var toLabels = new HashSet<string>(arcs.Select(a => a["to"].ToString()));
                // Distinct keeps a root with several outgoing arcs from being added once per arc.
                foreach (string label in arcs.Select(a => a["from"].ToString()).Where(l => !toLabels.Contains(l)).Distinct())
                {
                    string href = GetRowFromFilter(_mDtLoc, "presentationLink_id=" + presLinkId + " and label='" + label + "'", "label", label)["href"].ToString();
                    // Roots are the target of no arc, so they carry no preferredLabel and get the
                    // standard label role.
                    var root = new PresentationBO { Element_Label = label, Href = GetHref(href), Element_Href_Schema_Path = href.Substring(0, href.IndexOf("#")), PreferredLabelRole = LabelRole.label.ToDescriptionString() };
                    CreatePresentationArc(root, presLinkId);
                    presLink.Presentations.Add(root);
                }
                result.PresentationLinks.Add(presLink);
            }
            return result;
        }

        /// <summary>
        /// Builds the presentation children of pres from parent-child arcs. The grouping of the
        /// filter has the same "or/and" precedence as in GetHycElements.
        /// </summary>
        private void CreatePresentationArc(PresentationBO pres, int presLinkId)
        {
            // All locators of this link whose href ends with the element's href are collected,
            // because one concept can have several locators with different labels and arcs may
            // start from any of them.
            var origRows = GetRowsFromFilter_LikeEnd(_mDtLoc, "presentationLink_id=" + presLinkId + " and href LIKE '*" + pres.Href + "'", "href", pres.Href);
            string rowFilter = "";
            bool flag1 = true;
            HashSet<string> filterValue = new HashSet<string>();
            // Joins the labels as "from='a' or from='b'"; flag1 is true only before the first
            // term, so " or " goes between terms and never in front.
            foreach (DataRowView origRow in origRows)
            {
                if (!flag1)
                    rowFilter += " or ";
                rowFilter += "from='" + origRow["label"] + "' ";
                filterValue.Add(origRow["label"].ToString());
                flag1 = false;
            }
            List<DataRowView> rowsPresArc = GetRowsFromFilter(_mDtPresArc, rowFilter + " and arcrole='http://www.xbrl.org/2003/arcrole/parent-child' and presentationLink_id=" + presLinkId, "from", filterValue); 
            foreach (var row in rowsPresArc)
            {
                try
                {
                    // DataSet inference creates a column only for attributes present somewhere in
                    // the file, so reading use, title, weight or preferredLabel throws when no row
                    // has it; each catch treats that as the attribute being absent.
                    if (row["use"].ToString() == ARC_USE_PROHOBIT_STRING)
                        continue;
                }
                catch { }
                var childCal = new PresentationBO { Element_Label = row["to"].ToString() };
                // The child's locator is found by its label within the same link.
                var rowCalLoc = GetRowFromFilter(_mDtLoc, "presentationLink_id=" + presLinkId + " and label='" + childCal.Element_Label + "'", "label", childCal.Element_Label);
                string href = rowCalLoc["href"].ToString();
                childCal.Href = GetHref(href);
                // Keeps the schema part of the href before "#". If there is no "#", IndexOf
                // returns -1 and Substring throws.
                childCal.Element_Href_Schema_Path = href.Substring(0, href.IndexOf("#"));
                try
                {
                    childCal.Element_Title = rowCalLoc["title"].ToString();
                }
                catch { }
                // Always swaps "." for "," before parsing, so this parse depends on a culture that
                // uses a comma decimal separator.
                childCal.Order = Convert.ToDouble(row["order"].ToString().Replace(".", ","));
                try
                {
                    childCal.Show = row["weight"].ToString();
                }
                catch { }
                try
                {
                    childCal.Title = row["title"].ToString();
                }
                catch { }
                try
                {
                    childCal.PreferredLabelRole = row["preferredLabel"].ToString();
                }
                catch
                {
                    childCal.PreferredLabelRole = "";
                }
                // An empty or missing preferredLabel falls back to the standard label role.
                if (childCal.PreferredLabelRole == "")
                    childCal.PreferredLabelRole = LabelRole.label.ToDescriptionString();
                if (pres.Children == null)
                    pres.Children = new List<PresentationBO>();
                // Inserts before the first sibling with a larger Order, so siblings stay sorted
                // and equal orders keep arc order. Example: with orders 1, 2, 2 a new 2 goes last
                // and a new 1.5 goes at index 1.
                bool lC = false;
                for (int i = 0; i < pres.Children.Count; i++)
                {
                    if (childCal.Order < pres.Children[i].Order)
                    {
                        pres.Children.Insert(i, childCal);
                        lC = true;
                        break;
                    }
                }
                if (!lC)
                    pres.Children.Add(childCal);
    
                // Depth first: the whole subtree of a child is built before the next arc is read.
                CreatePresentationArc(childCal, presLinkId);
            }
        }

        public void Dispose()
        {
            // Null when ReadPresentationLinkbase was never called.
            _dsPresLin?.Dispose();
        }
    }
}
