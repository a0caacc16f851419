/*
 * Holds two unrelated helpers. ItemListTaxomInfo is a serializable, change-notifying record of a
 * taxonomy entry (version, validity dates, comment, two flags) that is saved to and loaded from
 * XML, and loading may download the file first. Loger is a static log that appends timestamped
 * lines to a daily file per prefix, keeps them in memory and notifies one handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows;
using System.Xml;
using System.Xml.Serialization;
using Welverio.CB.XBRL_Converter.Log;
using Telerik.Windows.Controls;

namespace Welverio.CB.XBRL_Converter.Model
{
    //-----------------------------------------------С таксономией
    [Serializable]
    public class ItemListTaxomInfo : System.ComponentModel.INotifyPropertyChanged
    {
        private string ver;
        private DateTime? startDate;
        private DateTime? endDate;
        private string comment;
        private bool loadArhiv;
        private bool delivered;

        public static void SaveItem(ItemListTaxomInfo itm, string fileName)
        {

            var serializer = new XmlSerializer(typeof(ItemListTaxomInfo));

            // FileMode.Create overwrites an existing file.
            using (FileStream writer = new FileStream(fileName, FileMode.Create, FileAccess.Write))
            {
                serializer.Serialize(writer, itm);
            }
        }
        /// <summary>
        /// Returns null when the file is missing or on any error, after showing an error message
        /// box; errors are also written to the logger.
        /// </summary>
        public static ItemListTaxomInfo LoadItem(string fileName, string archive)
        {

            ItemListTaxomInfo itm = null;
            try
            {
                // The first three characters are compared in upper case, so names starting with
                // http or https, in any case, are downloaded before loading.
                if (fileName.Substring(0, 3).ToUpper() == "HTT")
                {
                    IWebProxy defaultWebProxy = WebRequest.DefaultWebProxy;
                    defaultWebProxy.Credentials = CredentialCache.DefaultCredentials;
                    WebClient wc = new WebClient { Proxy = defaultWebProxy };

                    var pathDir = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Taxonomies");

                    if (!Directory.Exists(pathDir))
                    {
                        Directory.CreateDirectory(pathDir);
                    }

                    // The local name is the last segment after "/", saved in a Taxonomies folder
                    // next to the executable and overwriting any file of that name.
                    string name = fileName.Split('/').Last();
                    var pathFile = Path.Combine(pathDir, name);
                    wc.DownloadFile(fileName, pathFile);

                    // From here on, the downloaded local copy is what gets loaded.
                    fileName = pathFile;
                }

                if (File.Exists(fileName))
                {
                    var serializer = new XmlSerializer(typeof(ItemListTaxomInfo));
                    using (FileStream reader = new FileStream(fileName, FileMode.Open))
                    {
                        XmlReader xr = XmlReader.Create(reader);
                        itm = (ItemListTaxomInfo)serializer.Deserialize(xr);
                    }
                }
                else
                {
                    MessageBox.Show(String.Format("Файл не найден: {0}.\r\nВозможно нет подключения к интернету или не правильно указан путь к файлу. \r\n", fileName), "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    return null;
                }
            }
            catch (Exception e)
            {
                string message = string.Format("Невозможно загрузить файл: {0}, \r\nВозможно нет подключения к интернету или не правильно указан путь к файлу. \r\n", fileName);
                MessageBox.Show(message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                Logger.Log.Error(message, e);
            }
            return itm;
        }
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Joins the start part and the end part, each followed by a space. It is empty when
        /// neither date is set, and uses the current culture's short date format.
        /// </summary>
        public string DispalyDateInterval
        {
            get
            {
                string s1 = StartDate.HasValue ? string.Format("c {0} ", StartDate.Value.ToShortDateString()) : string.Empty;
                string s2 = EndDate.HasValue ? string.Format("по {0} ", EndDate.Value.ToShortDateString()) : string.Empty;
                return s1 + s2;
            }
        }

        /// <summary>
        /// This setter and the ones below raise PropertyChanged only when the value really changes.
        /// </summary>
        public string Ver
        {
            get { return this.ver; }
            set
            {
                if (this.ver != value)
                {
                    this.ver = value;
                    this.OnPropertyChanged("Ver");
                }
            }
        }
        public DateTime? StartDate
        {
            get { return this.startDate; }
            set
            {
                if (this.startDate != value)
                {
                    this.startDate = value;
                    this.OnPropertyChanged("StartDate");
                }
            }
        }

        public DateTime? EndDate
        {
            get { return this.endDate; }
            set
            {
                if (this.endDate != value)
                {
                    this.endDate = value;
                    this.OnPropertyChanged("EndDate");
                }
            }
        }

        public string Comment
        {
            get { return this.comment; }
            set
            {
                if (this.comment != value)
                {
                    this.comment = value;
                    this.OnPropertyChanged("Comment");
                }
            }
        }

        public bool LoadArhiv
        {
            get { return this.loadArhiv; }
            set
            {
                if (this.loadArhiv != value)
                {
                    this.loadArhiv = value;
                    this.OnPropertyChanged("LoadArhiv");
                }
            }
        }

        public bool Delivered
        {
            get { return this.delivered; }
            set
            {
                if (this.delivered != value)
                {
                    this.delivered = value;
                    this.OnPropertyChanged("Delivered");
                }
            }
        }

    }

    public static class Loger
    {
        /// <summary>
        /// Every line added since the process started, returned as a copy by GetLog.
        /// </summary>
        static List<string> _log = new List<string>();

        /// <summary>
        /// Public delegate field called after each entry with a null sender and null args.
        /// </summary>
        public static EventHandler<EventArgs> onLogUpdated;

        public static string[] GetLog()
        {
            return _log.ToArray();
        }

        /// <summary>
        /// Joins the messages of the whole inner-exception chain with no separators, then the
        /// outermost stack trace. Example: outer "A" with inner "B" gives "AB" followed by the
        /// outer trace.
        /// </summary>
        public static void AddLogEntry(Exception ex)
        {
            string logEntry = ex.Message;
            string stackTraceString = ex.StackTrace;
            while (ex.InnerException != null)
            {
                logEntry += ex.InnerException.Message;
                ex = ex.InnerException;
            }
            logEntry +=stackTraceString;

            AddLogEntry(logEntry, "log");
        }
        public static void AddLogEntry(string logEntry)
        {
            AddLogEntry(logEntry, "log");
        }
        /// <summary>
        /// Builds Logs\ + prefix + yyyyMMdd + .log next to the assembly, so each prefix gets one
        /// file per day. The folder is not created here.
        /// </summary>
        public static string FullNameLog(string pref)
        {
            return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), String.Format(@"Logs\{1}{0}.log", DateTime.Now.ToString("yyyyMMdd"), pref));
        }
        public static void Clear(string pref)
        {
            // Truncates or creates today's file for the prefix; the in-memory list is not cleared.
            File.Create(FullNameLog(pref)).Close();
        }
        public static void AddLogEntry(string logEntry, string pref)
        {
            // The timestamp uses the current culture's default date format.
            string line = DateTime.Now.ToString() + "  " + logEntry;
            File.AppendAllText(FullNameLog(pref), line + Environment.NewLine);
            _log.Add(line);

            if (onLogUpdated != null)
            {
                onLogUpdated(null, null);
            }
        }
    }
}
