/*
 * Saves and loads per-entry-point filter settings as XML lists in a Config subfolder named after
 * the version, next to the executing assembly. Default filters are List<EPInfo> entries keyed by
 * Id with an AcisList dictionary. Custom filters are List<EPCustomInfo> entries with a
 * DocumentList dictionary. The save methods read the whole file, replace or append one entry and
 * rewrite the file, so entries for other entry points are kept. The load methods log errors and
 * return empty collections rather than throwing. The custom filter file can be replaced by, or
 * cleared of, a tmp copy whose names come from Settings.
 */
using System.Collections.Generic;
using Welverio.CB.XBRL_Converter.Log;
using Welverio.CB.XBRL_Converter.Model;
using Welverio.CB.XBRL_Converter.Properties;
using System;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;

namespace Welverio.CB.XBRL_Converter.Helpers
{
    public static class FilterHelper
    {
        /// <summary>
        /// Replaces or adds the default filter for entry point Id within fileName, creating the
        /// version folder first when it is absent.
        /// </summary>
        public static void SaveDefaultFilter(SerializableDictionary<string, List<DomainInfo>> filter, string version, string fileName, string Id)
        {
            string directoryPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), @"Config\" + version);

            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }

            string memPath = Path.Combine(directoryPath, fileName);

            // LoadDefaultFilter yields an empty list when the file is missing or cannot be
            // deserialized. In either case the file is rewritten holding only this entry.
            var epList = LoadDefaultFilter(version, fileName);
            // Id is compared with ordinal, case-sensitive equality, and only the first matching
            // entry is updated.
            EPInfo ep = epList.Find(l => l.Id == Id);

            if (ep != null)
            {
                ep.AcisList = filter;
            }
            else
            {
                epList.Add(new EPInfo { Id = Id, AcisList = filter });
            }

            // FileMode.Create truncates an existing file, so the serialized list fully replaces
            // the previous contents.
            XmlSerializer xs = new XmlSerializer(typeof(List<EPInfo>));

            using (FileStream fs = new FileStream(memPath, FileMode.Create, FileAccess.Write))
            {
                xs.Serialize(fs, epList);
            }
        }

        /// <summary>
        /// Метод удаляет файл пользовательского фильтра и, если существует файл tmp,
        /// содержащий пользовательский фильтр из предыдущего запуска, копирует его
        /// на место пользовательского файла фильтра
        /// </summary>
        public static void ReplaceCustomFilterByTmpFile(string version)
        {
            string directoryPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), @"Config\" + version);

            if(!System.IO.Directory.Exists(directoryPath))
            {
                System.IO.Directory.CreateDirectory(directoryPath);
            }

            string customFileName = Properties.Settings.Default.CustomFilterFileName;

            string customTmpFileName = Properties.Settings.Default.CustomTmpFilterFileName;

            string customFilterFullPath = System.IO.Path.Combine(directoryPath, customFileName);

            string customTmpFilterFullPath = System.IO.Path.Combine(directoryPath, customTmpFileName);

            // The target is deleted first because File.Copy without the overwrite flag fails when
            // the target exists. With no tmp file present, the custom filter simply ends up
            // removed.
            if (System.IO.File.Exists(customFilterFullPath))
            {
                System.IO.File.Delete(customFilterFullPath);
            }

            if (System.IO.File.Exists(customTmpFilterFullPath))
            {
                System.IO.File.Copy(customTmpFilterFullPath, customFilterFullPath);
            }

        }

        /// <summary>
        /// Deletes the tmp custom filter for the version when present. The version folder is
        /// created even if there is nothing to delete.
        /// </summary>
        public static void RemoveTmpCustomFilter(string version)
        {
            string directoryPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), @"Config\" + version);

            if(!System.IO.Directory.Exists(directoryPath))
            {
                System.IO.Directory.CreateDirectory(directoryPath);
            }

            string customTmpFileName = Properties.Settings.Default.CustomTmpFilterFileName;

            string customTmpFilterFullPath = System.IO.Path.Combine(directoryPath, customTmpFileName);

            if (System.IO.File.Exists(customTmpFilterFullPath))
            {
                System.IO.File.Delete(customTmpFilterFullPath);

            }
        }

        /// <summary>
        /// Performs the same read-modify-write as SaveDefaultFilter, but for custom filters keyed
        /// by epID. Here deserialization errors are not caught, so an unreadable file makes the
        /// save throw and leaves the file untouched.
        /// </summary>
        public static void SaveCustomFilter(SerializableDictionary<string, List<AxisFilter>> filter, string version, string epID, string fileName)
        {
            string directoryPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), @"Config\" + version);

            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }

            string fullPath = Path.Combine(directoryPath, fileName);

            List<EPCustomInfo> epList = new List<EPCustomInfo>();

            if (File.Exists(fullPath))
            {
                XmlSerializer xsIn = new XmlSerializer(typeof(List<EPCustomInfo>));
                // The using block closes this read stream before the same path is reopened below
                // for writing.
                using (FileStream fs = new FileStream(fullPath, FileMode.Open))
                {
                    epList = (List<EPCustomInfo>)xsIn.Deserialize(fs);
                }
            }

            EPCustomInfo ep = epList.Find(e => e.Id == epID);

            if (ep != null)
            {
                ep.DocumentList = filter;
            }
            else
            {
                epList.Add(new EPCustomInfo { Id = epID, DocumentList = filter });
            }

            var xs = new XmlSerializer(typeof(List<EPCustomInfo>));

            using (var fs = new FileStream(fullPath, FileMode.Create, FileAccess.Write))
            {
                xs.Serialize(fs, epList);
            }
        }

        /// <summary>
        /// Returns the AcisList for epName. An empty dictionary is returned when the file, the
        /// entry or its list is absent, or when loading fails.
        /// </summary>
        public static SerializableDictionary<string, List<DomainInfo>> LoadEntryPointDefaultFilter(string epName, string version, string fileName)
        {
            var emptyResult = new SerializableDictionary<string, List<DomainInfo>>();

            try
            {
                string filterFullPath = System.IO.Path.Combine(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), @"Config\" + version), fileName);

                // filterFullPath is already rooted, and LoadDefaultFilter combines it with the
                // config folder again. Path.Combine returns its second argument when that argument
                // is rooted, so the same file is read.
                var epList = LoadDefaultFilter(version, filterFullPath);
                var ep = epList.Find(l => l.Id == epName);
                if (ep != null)
                {
                    return ep.AcisList != null ? ep.AcisList : emptyResult;
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Ошибка при загрузке фильтра по умолчанию: " + ex.Message);
            }

            return emptyResult;
        }

        /// <summary>
        /// Returns the DocumentList stored for epId, or an empty dictionary when the file or entry
        /// is missing or reading fails. A found entry whose DocumentList is null is returned as
        /// null.
        /// </summary>
        public static SerializableDictionary<string, List<AxisFilter>> LoadEntryPointCustomFilter(string version, string epId, string fileName)
        {
            var emptyResult = new SerializableDictionary<string, List<AxisFilter>>();
            try
            {
                string filterFullPath = System.IO.Path.Combine(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), @"Config\" + version), fileName);

                if (File.Exists(filterFullPath))
                {
                    XmlSerializer x = new XmlSerializer(typeof(List<EPCustomInfo>));
                    List<EPCustomInfo> epList;
                    using (FileStream fs = new FileStream(filterFullPath, FileMode.Open))
                    {
                        epList = (List<EPCustomInfo>)x.Deserialize(fs);
                    }

                    var ep = epList.Find(e => e.Id == epId);
                    if (ep != null)
                    {
                        return ep.DocumentList;
                    }
                }
                else
                {
                    return emptyResult;
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Ошибка при загрузке пользовательского фильтра: " + ex.Message);
            }

            return emptyResult;
        }

        /// <summary>
        /// Returns the whole deserialized list, or a new empty list when the file is missing or
        /// deserialization fails. Callers may add to the list and re-save it.
        /// </summary>
        public static List<EPInfo> LoadDefaultFilter(string version, string fileName)
        {
            var emptyResult = new List<EPInfo>();
            try
            {
                string filterFullPath = System.IO.Path.Combine(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), @"Config\" + version), fileName);
                if (File.Exists(filterFullPath))
                {
                    XmlSerializer x = new XmlSerializer(typeof(List<EPInfo>));
                    using (FileStream fs = new FileStream(filterFullPath, FileMode.Open))
                    {
                        // Returning from inside the using block still disposes the stream.
                        return (List<EPInfo>)x.Deserialize(fs);
                    }
                }
                else
                {
                    return emptyResult;
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Ошибка при загрузке фильтра по умолчанию: " + ex.Message);
            }

            return emptyResult;
        }
    }
}
