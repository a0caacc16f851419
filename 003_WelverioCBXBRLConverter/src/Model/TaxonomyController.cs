using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Xml;
using System.Xml.Serialization;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Ionic.Zip;
using Welverio.CB.XBRL_Converter.Config;
using Welverio.CB.XBRL_Converter.Log;
using Welverio.CB.XBRL_Converter.Xbrl_Handle;

namespace Welverio.CB.XBRL_Converter.Model
{
    /// <summary>
    /// The installed and offered taxonomy versions, kept in the section taxonomiesGroup/Taxonomies
    /// of the program's configuration. The update server lists its versions in update.xml (an
    /// XmlSerializer list of ItemListTaxomInfo) at the section's Url and serves each version as
    /// &lt;Url&gt;&lt;version&gt;.zip. A version archive (from the server or from disk) holds
    /// Taxonomy.xml (ItemListTaxomInfo) and folders with Entry_point.xml; it is unpacked into
    /// Taxonomies\&lt;version&gt; and each entry point is loaded through the taxonomy reader into the
    /// cache. DataContext of View/TaxonomyUpdateControl.
    /// </summary>
    public class TaxonomyController : ViewModelBase
    {
        public const string SECTION_NAME = "taxonomiesGroup/Taxonomies";

        private const string UPDATE_FILE_NAME = "update.xml";

        /// <summary>
        /// Raised when UpdateTaxonomies() has rewritten the program's section.
        /// </summary>
        private static event Action Updated;

        private Configuration _configuration;
        private ObservableCollection<TaxonomyDescription> _taxonomies;
        private string _archive;
        private bool _isAdonerBusy;
        private string _busyContent = "Идет загрузка...";
        private Action _rejectAction;
        private Action _successAction;
        private HashSet<EntryPoint> entryPoints;
        private BackgroundWorker _worker;

        public TaxonomyController() : this(ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None))
        {
            Updated += () => Reload(ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None));
        }

        public TaxonomyController(Configuration configuration)
        {
            Reload(configuration);
            // The busy indicator covers the buttons while a step runs.
            UpdateFromSiteCommand = new RelayCommand(UpdateFromSiteCommandExecute);
            LoadFromSiteCommand = new RelayCommand<TaxonomyDescription>(LoadFromSiteCommandExecute);
            SelectArchiveCommand = new RelayCommand(SelectArchiveCommandExecute);
            LoadArchiveCommand = new RelayCommand(LoadArchiveCommandExecute);
            SaveCommand = new RelayCommand(SaveCommandExecute);
            CancelCommand = new RelayCommand(() => RejectAction?.Invoke());
        }

        public ICommand UpdateFromSiteCommand { get; private set; }
        public ICommand LoadFromSiteCommand { get; private set; }
        public ICommand SelectArchiveCommand { get; private set; }
        public ICommand LoadArchiveCommand { get; private set; }
        public ICommand SaveCommand { get; private set; }
        public ICommand CancelCommand { get; private set; }

        /// <summary>
        /// The versions of the section, by start date.
        /// </summary>
        public ObservableCollection<TaxonomyDescription> Taxonomies
        {
            get { return _taxonomies; }
            private set
            {
                _taxonomies = value;
                RaisePropertyChanged(() => Taxonomies);
            }
        }

        public string Url
        {
            get { return Section.Url; }
            set { Section.Url = value; }
        }

        public bool AutoUpdate
        {
            get { return Section.AutoUpdate; }
            set { Section.AutoUpdate = value; }
        }

        /// <summary>
        /// The archive (zip) on disk to install.
        /// </summary>
        public string Archive
        {
            get { return _archive; }
            set
            {
                _archive = value;
                RaisePropertyChanged(() => Archive);
            }
        }

        /// <summary>
        /// True while a version is being installed or the list updated.
        /// </summary>
        public bool IsAdonerBusy
        {
            get { return _isAdonerBusy; }
            set
            {
                _isAdonerBusy = value;
                if (!_isAdonerBusy) BusyContent = "Идет загрузка...";
                RaisePropertyChanged(() => IsAdonerBusy);
            }
        }

        public string BusyContent
        {
            get { return _busyContent; }
            set
            {
                _busyContent = value;
                RaisePropertyChanged(() => BusyContent);
            }
        }

        public Action RejectAction
        {
            get { return _rejectAction; }
            set
            {
                _rejectAction = value;
                RaisePropertyChanged(() => RejectAction);
            }
        }

        public Action SuccessAction
        {
            get { return _successAction; }
            set
            {
                _successAction = value;
                RaisePropertyChanged(() => SuccessAction);
            }
        }

        private TaxonomyDescriptionSection Section
        {
            get { return (TaxonomyDescriptionSection)_configuration.GetSection(SECTION_NAME); }
        }

        private void Reload(Configuration configuration)
        {
            _configuration = configuration;
            Taxonomies = Section.TaxonomyDescriptions.ToCollection();
            RaisePropertyChanged(() => Url);
            RaisePropertyChanged(() => AutoUpdate);
        }

        /// <summary>
        /// Reads the version list of the update server into the program's section.
        /// </summary>
        public static void UpdateTaxonomies()
        {
            UpdateTaxonomies(ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None));
            Updated?.Invoke();
        }

        /// <summary>
        /// Adds the versions that update.xml lists and the section lacks (not loaded, archive on
        /// the server) and takes the dates and comments of the listed ones; versions installed
        /// from elsewhere stay. An unreachable server throws and leaves the section as it was.
        /// </summary>
        public static void UpdateTaxonomies(Configuration configuration)
        {
            var section = (TaxonomyDescriptionSection)configuration.GetSection(SECTION_NAME);
            string url = section.Url;
            if (string.IsNullOrEmpty(url) || url == "http://")
            {
                url = configuration.AppSettings.Settings["updateUrl"].Value;
            }
            var baseUri = new Uri(url.EndsWith("/") ? url : url + "/");
            List<ItemListTaxomInfo> versions;
            using (var client = new WebClient { Proxy = WebRequest.DefaultWebProxy })
            using (var stream = new MemoryStream(client.DownloadData(new Uri(baseUri, UPDATE_FILE_NAME))))
            {
                versions = (List<ItemListTaxomInfo>)new XmlSerializer(typeof(List<ItemListTaxomInfo>)).Deserialize(stream);
            }
            foreach (var info in versions)
            {
                int version;
                if (int.TryParse(info.Ver, out version))
                {
                    var description = section.TaxonomyDescriptions.ByVersion(version)
                        ?? section.TaxonomyDescriptions.Add(new TaxonomyDescription { Version = version, Archive = new Uri(baseUri, version + ".zip").ToString() });
                    Describe(description, info);
                }
            }
            Save(configuration);
        }

        private static void Describe(TaxonomyDescription description, ItemListTaxomInfo info)
        {
            description.DateBegin = info.StartDate ?? description.DateBegin;
            description.DateEnd = info.EndDate ?? DateTime.MaxValue.Date;
            description.Comments = info.Comment ?? "";
        }

        /// <summary>
        /// Marks as actual the version in force today (the latest that has begun) and saves.
        /// </summary>
        private static void Save(Configuration configuration)
        {
            var section = (TaxonomyDescriptionSection)configuration.GetSection(SECTION_NAME);
            var versions = section.TaxonomyDescriptions.ToCollection();
            var actual = versions.LastOrDefault(t => t.DateBegin <= DateTime.Today);
            foreach (var description in versions)
            {
                description.Actual = description == actual;
            }
            section.ActualVersion = actual?.Version ?? 0;
            configuration.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection(SECTION_NAME);
        }

        /// <summary>
        /// Installs a version archive: unpacks it into Taxonomies\&lt;version&gt;, merges its entry
        /// points, loads each through the taxonomy reader into the cache (worker cancels), and
        /// records the version as complete. Returns the error, or "" on success.
        /// </summary>
        public string InstallFromArchive(string archivePath, BackgroundWorker worker)
        {
            ItemListTaxomInfo info;
            using (var zip = ZipFile.Read(archivePath, new ReadOptions { Encoding = Encoding.GetEncoding("cp866") }))
            {
                var entry = zip["Taxonomy.xml"];
                if (entry == null)
                {
                    return $"В архиве {Path.GetFileName(archivePath)} не найден файл с описанием версии таксономии.";
                }
                using (var stream = entry.OpenReader())
                {
                    info = (ItemListTaxomInfo)new XmlSerializer(typeof(ItemListTaxomInfo)).Deserialize(stream);
                }
            }
            int version;
            if (!int.TryParse(info.Ver, out version))
            {
                return "Недопустимая версия таксономии: " + info.Ver;
            }
            string versionDir = GetVersionDirectoryPath(info.Ver);
            ExtractTaxonomy(archivePath, versionDir);
            string error = LoadEntryPointsThroughReader(info.Ver, worker);
            if (error != "")
            {
                return error;
            }
            var description = Section.TaxonomyDescriptions.ByVersion(version) ?? Section.TaxonomyDescriptions.Add(new TaxonomyDescription { Version = version });
            Describe(description, info);
            description.Archive = archivePath;
            description.Complete = true;
            Save(_configuration);
            return "";
        }

        /// <summary>
        /// The folder of a version, Taxonomies\&lt;version&gt; beside the program.
        /// </summary>
        protected static string GetVersionDirectoryPath(string ver)
        {
            // All version folders live under Taxonomies next to the executable.
            var taxonomiesDir = Path.GetFullPath(
                Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Taxonomies"));
            var versionDir = Path.GetFullPath(Path.Combine(taxonomiesDir, ver));
            var prefix = taxonomiesDir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // The resolved version path must stay strictly inside Taxonomies. A Ver such as ..\x
            // or an absolute path would otherwise send the deletes and the extraction to another
            // place.
            if (!versionDir.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Недопустимая версия таксономии: " + ver);
            }

            return versionDir;
        }

        /// <summary>
        /// Unpacks the archive into the version's folder, emptied first, and merges the entry
        /// points it holds.
        /// </summary>
        protected void ExtractTaxonomy(string archivePath, string destinationDirPath)
        {
            try
            {
                // The version directory is wiped so that files from an earlier extract of the
                // same version cannot mix with the new ones. Any failure, such as the
                // directory not existing yet, is ignored, and CreateDirectory below runs in
                // every case.
                Directory.Delete(destinationDirPath, true);
            }
            catch (Exception)
            {
                // ignored
            }

            Directory.CreateDirectory(destinationDirPath);

            BusyContent = "Разархиваци таксономии";
            // Entry names in the archive are decoded as code page 866. Reading them with
            // another encoding would give different non-ASCII file names on disk.
            ReadOptions zrOptions = new ReadOptions() {Encoding = Encoding.GetEncoding("cp866")};
            using (ZipFile zip = ZipFile.Read(archivePath, zrOptions))
            {
                zip.ExtractProgress += (o,   e) =>
                {
                    // Only the after-entry event updates the busy text, so it shows one step
                    // per extracted file.
                    if (e.EventType != ZipProgressEventType.Extracting_AfterExtractEntry) return;
                    BusyContent =
                        $"Разархивировано {e.EntriesExtracted} из {e.EntriesTotal}";
                };


                zip.ExtractAll(destinationDirPath);
            }

            BusyContent = "Создании точек входа...";
            // Entry points are merged only after the whole archive is on disk, because the
            // merge walks the extracted directory tree.
            CreateUnionEntryPoints(destinationDirPath);
        }

        /// <summary>
        /// This walks d and every subdirectory depth-first. Each Entry_point.xml found is read, its
        /// paths are made relative to serializedDirPath, and the results go into the shared
        /// entryPoints set.
        /// </summary>
        private void LoadEntryPoints(DirectoryInfo d, string serializedDirPath)
        {
            foreach (var file in d.GetFiles("Entry_point.xml"))
            {
                var mySerializer = new XmlSerializer(typeof(HashSet<EntryPoint>));
                using (FileStream fs = new FileStream(file.FullName, FileMode.Open))
                {
                    var reader = XmlReader.Create(fs);
                    foreach (var entryPoint in (HashSet<EntryPoint>) mySerializer.Deserialize(reader))
                    {
                        // The catalog path is the folder's path with the root prefix removed, so
                        // it keeps a leading separator. For example, root C:\T and folder C:\T\a\b
                        // give \a\b\catalog.xml.
                        entryPoint.PathCatalogXml = Path.Combine(
                            d.FullName.Substring(serializedDirPath.Length)
                            , "catalog.xml");

                        entryPoint.PathToXsd = Path.Combine(
                            d.FullName.Substring(serializedDirPath.Length), entryPoint.PathToXsd);

                        // Forward slashes from the XML are normalised first, so the ".." search
                        // below only needs to deal with backslashes.
                        entryPoint.PathToXsd = entryPoint.PathToXsd.Replace("/", "\\");
                        // Only the first ".." is collapsed, together with the one folder before
                        // it. Example: \a\b\..\c.xsd has ".." at index 5. The backslash search
                        // starts at index 3 and finds index 2, so the result is \a + \c.xsd =
                        // \a\c.xsd.
                        var posUp = entryPoint.PathToXsd.IndexOf("..");
                        if (posUp > 0)
                        {
                            var posBackSlesh = entryPoint.PathToXsd.LastIndexOf("\\", posUp - 2);
                            entryPoint.PathToXsd = entryPoint.PathToXsd.Substring(0, posBackSlesh) +
                                                   entryPoint.PathToXsd.Substring(posUp + 2);
                        }

                        // Duplicate entry points are merged only as far as EntryPoint's own
                        // equality allows.
                        entryPoints.Add(entryPoint);
                    }
                }
            }

            var dirss = d.GetDirectories();
            for (var i = 0; i < dirss.Length; i++)
             {
                    // The counter starts at 0, so the text shows the number of subfolders already
                    // finished.
                    BusyContent = $"Обработка каталога {i} из {dirss.Length}";
                 LoadEntryPoints(dirss[i], serializedDirPath);
             }
        }

        protected   void  CreateUnionEntryPoints(string path)
        {
            entryPoints = new HashSet<EntryPoint>();

            var dirs = new DirectoryInfo(path);
            // The merged file is deleted before the walk. On a case-insensitive file system, the
            // GetFiles("Entry_point.xml") search in the walk would also match entry_point.xml in
            // the root, and a stale union would be read back into itself.
            var fileUnion = Path.Combine(path, "entry_point.xml");
            if (File.Exists(fileUnion))
            {
                try
                {
                    File.Delete(fileUnion);
                }
                catch (Exception)
                {
                    // ignored
                }
            }

            
            LoadEntryPoints(dirs, path);

            var mySerializerUnion = new XmlSerializer(typeof(HashSet<EntryPoint>));
            // FileMode.Create overwrites whatever is still there if the delete above failed.
            using (FileStream fsunion = new FileStream(fileUnion, FileMode.Create, FileAccess.Write))
            {
                mySerializerUnion.Serialize(fsunion, entryPoints);
            }
        }

        /// <summary>
        /// Loads each entry point of the version's entry_point.xml through the taxonomy reader,
        /// which fills the version's cache. Returns the error, or "" on success.
        /// </summary>
        protected static string LoadEntryPointsThroughReader(string ver, BackgroundWorker _worker)
        {
            // GetSerializedDirPath fills xbrlDirPath through ref. Both paths depend only on the
            // version.
            string xbrlDirPath = "";
            var serializedDirPath =
                TreeViewTaxonomyBuilder.GetSerializedDirPath(ver, ref xbrlDirPath);
            Directory.CreateDirectory(serializedDirPath);

            string filePathUnion = Path.Combine(xbrlDirPath, "entry_point.xml");
            if (!File.Exists(filePathUnion))
            {
                return "Не найден файл entry_point.xml";
            }

            var mySerializer = new XmlSerializer(typeof(HashSet<EntryPoint>));
            using (FileStream fs = new FileStream(filePathUnion, FileMode.Open))
            {
                var reader = XmlReader.Create(fs);
                foreach (var entryPoint in (HashSet<EntryPoint>) mySerializer.Deserialize(reader))
                {
                    // The path is built by plain concatenation. This relies on PathToXsd starting
                    // with a separator, as the paths written by CreateUnionEntryPoints do.
                    var baseFilePath = xbrlDirPath + entryPoint.PathToXsd;

                    var taxonomyLoader =
                        new TaxonomyReader.TaxonomyLoader(Path.GetDirectoryName(xbrlDirPath), serializedDirPath,
                            null, ver, "Taxonomies", entryPoint.PathCatalogXml);

                    // Cancellation takes effect only between entry points. An entry point that is
                    // already loading runs to the end.
                    if (_worker.CancellationPending)
                    {
                        return "Загрузка была прервана";
                    }

                    try
                    {
                        taxonomyLoader.LoadEntireTaxonomy(baseFilePath, true, _worker, null);
                    }
                    catch (Exception e)
                    {
                        // A failure in one entry point is only logged and the loop goes on. The
                        // overall result is still reported as success.
                        Logger.Log.Error(e);
                    }
                }
            }

            return "";
        }

        /// <summary>
        /// Asks the running installation to stop (Esc on the busy indicator).
        /// </summary>
        public void StopCommandExecute()
        {
            if (_worker != null && _worker.WorkerSupportsCancellation)
            {
                _worker.CancelAsync();
            }
        }

        private async void UpdateFromSiteCommandExecute()
        {
            BusyContent = "Обновление списка версий...";
            await RunBusy(() =>
            {
                UpdateTaxonomies(_configuration);
                return "";
            });
        }

        private async void LoadFromSiteCommandExecute(TaxonomyDescription description)
        {
            BusyContent = "Загрузка архива таксономии...";
            await RunBusy(() =>
            {
                string archivePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Temp", description.Version + ".zip");
                using (var client = new WebClient { Proxy = WebRequest.DefaultWebProxy })
                {
                    client.DownloadFile(description.Archive, archivePath);
                }
                return InstallFromArchive(archivePath, _worker);
            });
        }

        private async void LoadArchiveCommandExecute()
        {
            await RunBusy(() => InstallFromArchive(Archive, _worker));
        }

        /// <summary>
        /// Runs a step off the UI thread while the busy indicator shows, then shows its error
        /// and the section as it now is.
        /// </summary>
        private async Task RunBusy(Func<string> step)
        {
            IsAdonerBusy = true;
            _worker = new BackgroundWorker { WorkerSupportsCancellation = true };
            string error;
            try
            {
                error = await Task.Run(step);
            }
            catch (Exception ex)
            {
                Logger.Log.Error("TaxonomyController", ex);
                error = ex.Message;
            }
            _worker = null;
            IsAdonerBusy = false;
            Reload(_configuration);
            ShowMessage(error == "" ? "Операция выполнена" : error, error == "");
        }

        private void SaveCommandExecute()
        {
            Save(_configuration);
            SuccessAction?.Invoke();
        }

        private void SelectArchiveCommandExecute()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Файлы архива zip|*.zip;" };
            if (dialog.ShowDialog() == true)
            {
                Archive = dialog.FileName;
            }
        }

        private static void ShowMessage(string text, bool success)
        {
            System.Windows.MessageBox.Show(text, success ? "Информация" : "Ошибка", System.Windows.MessageBoxButton.OK,
                success ? System.Windows.MessageBoxImage.Information : System.Windows.MessageBoxImage.Error);
        }
    }
}
