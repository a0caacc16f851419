/*
 * Installs taxonomy versions from zip archives and keeps a version history for a WPF dialog. The
 * archive is first probed for its Taxonomy.xml description on a task. It is then unpacked into
 * Taxonomies\<version> beside the executable, and every Entry_point.xml in that tree is merged
 * into one root entry_point.xml. A BackgroundWorker then passes each merged entry point to
 * TaxonomyReader's loader. Only after that succeeds is the previously open version closed and the
 * new one appended to ListFile and written to Config\SaveHistoryTaxonom.xml; on failure the
 * unpacked folder is deleted. Taxonomy_xml carries the version being installed through all these
 * steps, and the current version is the last history item with no EndDate.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Xml;
using System.Xml.Serialization;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Ionic.Zip;
using Microsoft.Win32;
using Welverio.CB.XBRL_Converter.Log;
using Welverio.CB.XBRL_Converter.Model;
using Welverio.CB.XBRL_Converter.Xbrl_Handle;
using TaxonomyReader;

namespace Welverio.CB.XBRL_Converter.ViewModel
{
    /// <summary>
    /// Implements IDataErrorInfo but never reports an error; the update settings live in _cup and
    /// are exposed through wrapper properties.
    /// </summary>
    public class UpdateTaxonomiesViewModel : ViewModelBase, IDataErrorInfo
    {
        private RelayCommand _loadFileHttpCommand;
        private RelayCommand _selectFileLoc;
        private RelayCommand _selectFileLocArhiv;
        private RelayCommand _createEntryPoints;
        private RelayCommand _loadTaxonomyReader;

        private RelayCommand _saveVerListTaxonom;
        private RelayCommand _selectFileTaxonomForAutoUpdate;
        private RelayCommand _saveConfigUpdateProg;
        private ItemListTaxomInfo _taxonomy_xml;

        private ObservableCollection<ItemListTaxomInfo> _listFile;
        private bool _ok;
        private bool _isBusy;
        private Action _rejectAction;
        private Action _successAction;
        /// <summary>
        /// Holds the update settings; PathLoc_TaxonomyXml, IsAutoUpdateTaxonom and
        /// UrlFileTaxonomForAutoUpdate read and write it directly, and SaveConfigUpdateProgExecute
        /// persists it.
        /// </summary>
        private ConfigUpdateProg _cup;
        private string arhiv;
        /// <summary>
        /// Accumulator for the recursive LoadEntryPoints walk; CreateUnionEntryPoints replaces it
        /// with a new set before each walk.
        /// </summary>
        private HashSet<EntryPoint> entryPoints;
        /// <summary>
        /// Worker of the latest LoadTaxonomyReaderCommandExecute call, kept so the Escape handler
        /// can cancel it.
        /// </summary>
        private BackgroundWorker bwFindData;

        private RelayCommand<KeyEventArgs> _previewKeyDownWindow;
        private string _busyContent = "Идет загрузка...";

        /// <summary>
        /// Reads the version history first so ListFile is ready for the version checks; if the
        /// settings hold no local taxonomy path, it defaults to taxonomy.xml in the executable's
        /// folder.
        /// </summary>
        public UpdateTaxonomiesViewModel(bool autoUpdateNow)
        {
            _cup = new ConfigUpdateProg();

            Loadlst();
            if (String.IsNullOrWhiteSpace(PathLoc_TaxonomyXml))
            {
                PathLoc_TaxonomyXml =
                    Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "taxonomy.xml");
            }
        }

            /// <summary>
            /// Unpacks the archive into the version folder and builds the merged entry-point file.
            /// It shows a message and returns false if no description is loaded, if the version
            /// equals the current one, or if anything throws. It runs on the task in
            /// LoadFile_HttpCommandExecute, which uses the result to decide whether to start the
            /// reader.
            /// </summary>
            private bool LoadTaxonomy(string archivePath)
        {
            try
            {
                if (Taxonomy_xml == null)
                {
                    MessageBox.Show("Загрузите taxonomy_xml ", "Ошибка", MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return false;
                }

                // The current version is the last history item without an end date; reinstalling
                // that same version is refused, while an older, already closed version may be
                // installed again.
                var listQH = ListFile.Where(f1 => !f1.EndDate.HasValue);
                ItemListTaxomInfo qelem = listQH.Any() ? listQH.Last() : null;
                if (qelem != null && qelem.Ver == Taxonomy_xml.Ver)
                {
                    MessageBox.Show("Эта версия таксономии уже загружена и является текущей",
                        "Информация", MessageBoxButton.OK, MessageBoxImage.Information);
                    return false;
                }


                // Earlier contents of the version folder are removed so files from a previous
                // unpack cannot mix in; Directory.Delete throws when the folder does not exist,
                // which is why errors are ignored here.
                var destinationDirPath = GetVersionDirectotyPath();
                try
                {
                    Directory.Delete(destinationDirPath, true);
                }
                catch (Exception)
                {
                    // ignored
                }

                Directory.CreateDirectory(destinationDirPath);

                BusyContent = "Разархиваци таксономии";
                // Entry names are read as code page 866 instead of the library default, so names
                // stored in that code page extract correctly.
                ReadOptions zrOptions = new ReadOptions() {Encoding = Encoding.GetEncoding("cp866")};
                using (ZipFile zip = ZipFile.Read(archivePath, zrOptions))
                {
                    // The progress text changes only after each entry finishes, showing a running
                    // count of extracted entries against the total.
                    zip.ExtractProgress += (o,   e) =>
                    {
                        if (e.EventType != ZipProgressEventType.Extracting_AfterExtractEntry) return;
                        BusyContent =
                            $"Разархивировано {e.EntriesExtracted} из {e.EntriesTotal}";
                    };


                    zip.ExtractAll(destinationDirPath);
                }

                BusyContent = "Создании точек входа...";
                CreateUnionEntryPoints(destinationDirPath);
            }
            catch (Exception e)
            {
                MessageBox.Show(
                    $"Невозможно загрузить файл : {archivePath}\r\nВозможно не правильно указан путь к файлу. \r\n",
                    "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                Logger.Log.Error(e.ToString(), e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Depth-first walk that deserializes every Entry_point.xml under d, rebases its paths from
        /// that file's folder to the root serializedDirPath, and adds the results to entryPoints.
        /// The relative part is d.FullName minus the root prefix. For root C:\T\5.2 and folder
        /// C:\T\5.2\fr\ep it is \fr\ep, so PathCatalogXml becomes \fr\ep\catalog.xml; a file in the
        /// root itself gets just catalog.xml.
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
                        entryPoint.PathCatalogXml = Path.Combine(
                            d.FullName.Substring(serializedDirPath.Length)
                            , "catalog.xml");

                        entryPoint.PathToXsd = Path.Combine(
                            d.FullName.Substring(serializedDirPath.Length), entryPoint.PathToXsd);

                        // Forward slashes are turned into backslashes before the '..' collapse,
                        // because that step searches only for backslashes.
                        entryPoint.PathToXsd = entryPoint.PathToXsd.Replace("/", "\\");
                        // Collapses the first '..' by cutting it out together with the folder
                        // before it. For \fr\ep\..\xsd\a.xsd, posUp is 7, the backward search from
                        // index 5 finds the backslash at 3, and the result is \fr\xsd\a.xsd. A
                        // '..' at index 0 is left as it is.
                        var posUp = entryPoint.PathToXsd.IndexOf("..");
                        if (posUp > 0)
                        {
                            var posBackSlesh = entryPoint.PathToXsd.LastIndexOf("\\", posUp - 2);
                            entryPoint.PathToXsd = entryPoint.PathToXsd.Substring(0, posBackSlesh) +
                                                   entryPoint.PathToXsd.Substring(posUp + 2);
                        }

                        entryPoints.Add(entryPoint);
                    }
                }
            }

            // Subfolders are walked after the folder's own files; the progress counter is
            // zero-based, so three subfolders show 0, 1 and 2 of 3.
            var dirss = d.GetDirectories();
            for (var i = 0; i < dirss.Length; i++)
             {
                    BusyContent = $"Обработка каталога {i} из {dirss.Length}";
                 LoadEntryPoints(dirss[i], serializedDirPath);
             }
        }

        /// <summary>
        /// Merges all entry-point files under path into one entry_point.xml at path. The old merged
        /// file is deleted first: Windows file names are case-insensitive, so otherwise the walk's
        /// Entry_point.xml search at the root would read it back in.
        /// </summary>
        private   void  CreateUnionEntryPoints(string path)
        {
            entryPoints = new HashSet<EntryPoint>();

            var dirs = new DirectoryInfo(path);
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
            using (FileStream fsunion = new FileStream(fileUnion, FileMode.Create, FileAccess.Write))
            {
                mySerializerUnion.Serialize(fsunion, entryPoints);
            }
        }


        /// <summary>
        /// Resolves Taxonomies\&lt;Ver&gt; beside the executable and requires the result to lie
        /// strictly inside Taxonomies. Ver 5.2 gives ...\Taxonomies\5.2. Ver ..\x resolves next to
        /// Taxonomies, and Ver . resolves to Taxonomies itself; both fail the prefix test and
        /// throw. Taxonomy_xml must be set before this is called.
        /// </summary>
        private string GetVersionDirectotyPath()
        {
            var taxonomiesDir = Path.GetFullPath(
                Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Taxonomies"));
            var versionDir = Path.GetFullPath(Path.Combine(taxonomiesDir, Taxonomy_xml.Ver));
            var prefix = taxonomiesDir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!versionDir.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Недопустимая версия таксономии: " + Taxonomy_xml.Ver);
            }

            return versionDir;
        }

        /// <summary>
        /// Writes a generated entry_point.xml listing every .xsd found one folder level below the
        /// version folder, creating that folder if it is missing. Paths are relative to the version
        /// folder and have no leading separator. NFOType and ReportType take a fixed text plus a
        /// counter that is bumped twice per file, so the first file gets suffixes 0 and 1 and the
        /// next gets 2 and 3.
        /// </summary>
        private void CreateEntryPointsCommandExecute()
        {
            if (Taxonomy_xml == null)
            {
                MessageBox.Show("Загрузите taxonomy_xml ", "Ошибка", MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            var dirVersionTaxonomyXml = GetVersionDirectotyPath();

            var entryPoint = new HashSet<EntryPoint>();


            var dirs = Directory.CreateDirectory(dirVersionTaxonomyXml);
            int c = 0;
            foreach (var dir in dirs.GetDirectories())
            {
                foreach (var fileInfo in dir.GetFiles("*.xsd"))
                {
                    entryPoint.Add(new EntryPoint()
                    {
                        NFOType = ("dfdfdf" + c++),
                        ReportType = ("fgsdgsdrgs" + c++),
                        PathToXsd = fileInfo.FullName.Substring(dirVersionTaxonomyXml.Length+1)
                    });
                }
            }


            var fileName = Path.Combine(dirVersionTaxonomyXml, "entry_point.xml");
            var mySerializer = new XmlSerializer(typeof(HashSet<EntryPoint>));
            using (FileStream fs = new FileStream(fileName, FileMode.Create, FileAccess.Write))
            {
                mySerializer.Serialize(fs, entryPoint);
            }
        }

        /// <summary>
        /// Starts the background load of the installed taxonomy and leaves IsBusy set until
        /// BwFindData_RunWorkerCompleted clears it. Each call creates a new worker and stores it in
        /// bwFindData so it can be cancelled.
        /// </summary>
        public void LoadTaxonomyReaderCommandExecute()
        {
         
            try
            {
                IsBusy = true;
                BusyContent = "Готовлю таксономию к работе ...";
                bwFindData = new BackgroundWorker {WorkerSupportsCancellation = true};
                bwFindData.DoWork +=
                    BwFindData_DoWork;
                bwFindData.RunWorkerCompleted +=
                    BwFindData_RunWorkerCompleted;
                bwFindData.ProgressChanged +=
                    BwFindData_ProgressChanged;
                bwFindData.RunWorkerAsync();

            }
            catch (Exception e)
            {
                Logger.Log.Error("LoadTaxonomyReaderCommandExecute", e);
            }
        }

        private void BwFindData_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;

            _ = worker.CancellationPending;
        }

        /// <summary>
        /// Runs on the thread that started the worker and decides the outcome. An exception message
        /// or a non-empty returned string counts as failure: the text is shown and the unpacked
        /// version folder is deleted. Only an empty string leads to recording the version.
        /// </summary>
        private void BwFindData_RunWorkerCompleted(
            object sender, RunWorkerCompletedEventArgs e)
        {
            IsBusy = false;

            if (e.Error != null) Logger.Log.Error(e.Error);
            var result = e.Error != null ? e.Error.Message : e.Result;
            if ( result.ToString() != "")
            {
                MessageBox.Show("Ошибка загрузки: \r\n" + result, "Ошибка", MessageBoxButton.OK,
                    MessageBoxImage.Error);
                RemoveExtractedFiles();

                return;
            }

            // The previously current version is closed the day before the new one starts, so a new
            // StartDate of day D gives the old item EndDate D-1; the new item's StartDate must
            // therefore be set.
            var listQH = ListFile.Where(f1 => !f1.EndDate.HasValue);
            ItemListTaxomInfo qelem = listQH.Any() ? listQH.Last() : null;
            if (qelem != null)
            {
                qelem.EndDate = Taxonomy_xml.StartDate.Value.AddDays(-1);
            }

            // The whole history list then overwrites Config\SaveHistoryTaxonom.xml, so the new
            // item is read back as the current version on the next start.
            ListFile.Add(Taxonomy_xml);

            var fileName =
                Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                    @"Config\SaveHistoryTaxonom.xml");

            var mySerializer = new XmlSerializer(typeof(ObservableCollection<ItemListTaxomInfo>));
            using (var fs = new FileStream(fileName, FileMode.Create, FileAccess.Write))
            {
                mySerializer.Serialize(fs, ListFile);
            }

            MessageBox.Show("Новая версия таксономии загружена", "Информация",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }


        /// <summary>
        /// Deletes the version folder of Taxonomy_xml and ignores any errors, so a failed load
        /// leaves no half-installed version behind.
        /// </summary>
        private void RemoveExtractedFiles()
        {
            var destinationDirPath = GetVersionDirectotyPath();
            if (Directory.Exists(destinationDirPath))
            {
                try
                {
                    Directory.Delete(destinationDirPath, true);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Checks for cancellation once before starting; the string result goes into e.Result for
        /// the completed handler.
        /// </summary>
        private void BwFindData_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;

            if (worker.CancellationPending)
            {
                e.Cancel = true;
                return;
            }

            e.Result = LoadTaxonomyReaderCommandExecuteWait(worker);
        }

        /// <summary>
        /// Reads the merged entry_point.xml from the folder that GetSerializedDirPath reports
        /// through xbrlDirPath, and loads each entry point with its own TaxonomyLoader. Returns an
        /// empty string on success. Otherwise it returns a message for a missing description, a
        /// missing merged file, a cancellation, or the failing schema path plus the exception text.
        /// </summary>
        private string LoadTaxonomyReaderCommandExecuteWait(BackgroundWorker _worker)
        {
            if (Taxonomy_xml == null)
            {
                return "Загрузите taxonomy_xml";
            }


            string xbrlDirPath = "";
            var serializedDirPath =
                TreeViewTaxonomyBuilder.GetSerializedDirPath(Taxonomy_xml.Ver, ref xbrlDirPath);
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
                    // Plain concatenation with no separator inserted, so any separator must come
                    // from PathToXsd as built by LoadEntryPoints.
                    var baseFilePath = xbrlDirPath + entryPoint.PathToXsd;

                    var taxonomyLoader =
                        new TaxonomyReader.TaxonomyLoader(Path.GetDirectoryName(xbrlDirPath), serializedDirPath,
                            null, Taxonomy_xml.Ver, "Taxonomies", entryPoint.PathCatalogXml);

                    // Cancellation is checked only between entry points, so entry points loaded
                    // before the stop stay processed.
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
                        // A failure in one entry point is logged and reported as the overall
                        // result.
                        Logger.Log.Error(e);
                        return baseFilePath + "\r\n" + e.Message;
                    }
                }
            }

            return "";
        }

        /// <summary>
        /// If the history file is missing, an empty list is written to create it; the Config folder
        /// must already exist, since FileStream does not create directories.
        /// </summary>
        private void Loadlst()
        //Загрузка списка стартовых данных таксономии
        {
            var fileName =
                Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                    @"Config\SaveHistoryTaxonom.xml");
            if (File.Exists(fileName))
            {
                var serializer = new XmlSerializer(typeof(ObservableCollection<ItemListTaxomInfo>));
                using (var fs = new FileStream(fileName, FileMode.Open))
                {
                    var reader = XmlReader.Create(fs);
                    ListFile = (ObservableCollection<ItemListTaxomInfo>) serializer.Deserialize(reader);
                }
            }
            else
            {
                ListFile = new ObservableCollection<ItemListTaxomInfo>();

                var mySerializer = new XmlSerializer(typeof(ObservableCollection<ItemListTaxomInfo>));
                using (var fs = new FileStream(fileName, FileMode.Create, FileAccess.Write))
                {
                    mySerializer.Serialize(fs, ListFile);
                }
            }
        }


        //Сохранение листа версий таксономий
        private void SaveVerListTaxonomCommandExecute()
        //Сохранение списка стартовых данных таксономии
        {
            // Saves ListFile as it currently stands, overwriting the whole history file.
            var fileName =
                Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                    @"Config\SaveHistoryTaxonom.xml");

            var mySerializer = new XmlSerializer(typeof(ObservableCollection<ItemListTaxomInfo>));
            using (var fs = new FileStream(fileName, FileMode.Create, FileAccess.Write))
            {
                mySerializer.Serialize(fs, ListFile);
            }
        }


        /// <summary>
        /// Never returns null: a missing list is created on first read.
        /// </summary>
        public ObservableCollection<ItemListTaxomInfo> ListFile
        {
            get { return _listFile ?? (_listFile = new ObservableCollection<ItemListTaxomInfo>()); }
            set { _listFile = value; }
        }

        /// <summary>
        /// Can execute only after an archive path has been chosen.
        /// </summary>
        public ICommand LoadFile_HttpCommand
        {
            get
            {
                return _loadFileHttpCommand ??
                       (_loadFileHttpCommand = new RelayCommand(LoadFile_HttpCommandExecute,
                           () => !string.IsNullOrEmpty(Arhiv)));
            }
        }

        public ICommand SaveVerListTaxonom
        {
            get
            {
                return _saveVerListTaxonom ?? (_saveVerListTaxonom = new RelayCommand(SaveVerListTaxonomCommandExecute));
            }
        }

        public ICommand SelectFileLoc
        {
            get
            {
                return _selectFileLoc ?? (_selectFileLoc = new RelayCommand(SelectFileLocCommandExecute));
            }
        }

        public ICommand SelectFileTaxonomForAutoUpdate
        {
            get
            {
                return _selectFileTaxonomForAutoUpdate ??
                       (_selectFileTaxonomForAutoUpdate = new RelayCommand(SelectFileTaxonomForAutoUpdateExecute));
            }
        }

        public ICommand SaveConfigUpdateProg
        {
            get
            {
                return _saveConfigUpdateProg ??
                       (_saveConfigUpdateProg = new RelayCommand(SaveConfigUpdateProgExecute));
            }
        }


        public ICommand SelectFileLocArhiv
        {
            get
            {
                return _selectFileLocArhiv ??
                       (_selectFileLocArhiv = new RelayCommand(SelectFileLocArhivCommandExecute));
            }
        }

        public ICommand CreateEntryPoints
        {
            get
            {
                return _createEntryPoints ??
                       (_createEntryPoints = new RelayCommand(CreateEntryPointsCommandExecute));
            }
        }

        public ICommand LoadTaxonomyReader
        {
            get
            {
                return _loadTaxonomyReader ??
                       (_loadTaxonomyReader = new RelayCommand(LoadTaxonomyReaderCommandExecute));
            }
        }

        private void SelectFileLocCommandExecute()
        {
            OpenFileDialog openFileDia = new OpenFileDialog();

            if (openFileDia.ShowDialog() == true)
            {
                PathLoc_TaxonomyXml = openFileDia.FileName;
            }
        }
        /*
         * Выбор файла всегда до конца (как с архивом), после  берем только ту часть в которой путь к файлам может динамически меняться.
         */
        private void SelectFileTaxonomForAutoUpdateExecute()
        {
            OpenFileDialog openFileDia = new OpenFileDialog();

            if (openFileDia.ShowDialog() == true)
            {
                UrlFileTaxonomForAutoUpdate = openFileDia.FileName;
            }
        }

        /// <summary>
        /// Persists the settings only when the auto-update file path is filled in and points to an
        /// existing file; otherwise it shows an error and saves nothing.
        /// </summary>
        private void SaveConfigUpdateProgExecute()
        {
            if (_cup != null)
            {
                if (String.IsNullOrEmpty(_cup.UrlFileTaxonomForAutoUpdate))
                {
                    MessageBox.Show("Сохранение не возможно! Путь к файлу не заполнен  ", "Ошибка", MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return;
                }

                if (!File.Exists(_cup.UrlFileTaxonomForAutoUpdate))
                {
                    MessageBox.Show("Сохранение не возможно! Файл не найден : " + _cup.UrlFileTaxonomForAutoUpdate,
                        "Ошибка",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return;
                }

                _cup.SaveObj();
                MessageBox.Show("Настройки успешно сохранены", "Информация", MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }

        private void SelectFileLocArhivCommandExecute()
        {
            OpenFileDialog openFileDia = new OpenFileDialog() {Filter = "Файлы архива zip|*.zip;"};

            if (openFileDia.ShowDialog() == true)
            {
                Arhiv = openFileDia.FileName;
            }
        }

        /// <summary>
        /// Main install flow for the chosen archive. Probing, unpacking and merging run on a task.
        /// After the await, the reader load starts only if LoadTaxonomy returned true. Exceptions
        /// from the task surface at the await, where they are logged and shown.
        /// </summary>
        private async void LoadFile_HttpCommandExecute()
        {
            try
            {
                var flLoad = false;
                IsBusy = true;
                BusyContent = "Загружаю архив...";
                await Task.Factory.StartNew(() =>
                {
                    ReadOptions zrOptions = new ReadOptions() {Encoding = Encoding.GetEncoding("cp866")};
                    var zip = ZipFile.Read(Arhiv, zrOptions);
                    ZipEntry ze = null;
                    try
                    {
                        // A failed lookup is treated the same as a missing entry.
                        ze = zip["Taxonomy.xml"];
                    }
                    catch
                    {
                        // ignored
                    }

                    if (ze == null)
                    {
                        MessageBox.Show(
                            $"В архиве {Path.GetFileName(Arhiv)} не найден файл с описанием версии таксономии.",
                            "Ошибка",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                    }
                    else
                    {
                        BusyContent = "Загружаю описание...";
                        var downDir = Path.GetDirectoryName(Arhiv);
                        var dirTaxonomyTempProc =
                            Path.Combine(
                                Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "Temp");
                        // Any previously extracted description is deleted first, so extraction
                        // does not run into an existing file.
                        var tempTaxonomyFilexml = Path.Combine(dirTaxonomyTempProc, "taxonomy.xml");
                        if (File.Exists(tempTaxonomyFilexml))
                            File.Delete(tempTaxonomyFilexml);

                        ze.Extract(dirTaxonomyTempProc);
                        // Taxonomy_xml is set here and remains the version that every later step
                        // works on, including the worker and its completion handler.
                        Taxonomy_xml = ItemListTaxomInfo.LoadItem(tempTaxonomyFilexml, Arhiv);

                        BusyContent = "Обработка таксономии...";
                        flLoad = LoadTaxonomy(Arhiv);
                    }

                    // Busy state is cleared when the task ends and is set again by
                    // LoadTaxonomyReaderCommandExecute if the load continues.
                    IsBusy = false;
                });
                if (flLoad)
                    LoadTaxonomyReaderCommandExecute();
            }
            catch (Exception exception)
            {
                Logger.Log.Error(exception);
                IsBusy = false;
                MessageBox.Show("Ошибка загрузки: \r\n" + exception.Message, "Ошибка", MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }


        /// <summary>
        /// Runs the same install flow for whatever Arhiv holds; because the flow is async void,
        /// this returns at the first await, not when the install finishes.
        /// </summary>
        public void UpdateTaxonom()
        {
            LoadFile_HttpCommandExecute();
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

        public ICommand PreviewKeyDown_Window
        {
            get
            {
                return _previewKeyDownWindow ??
                       (_previewKeyDownWindow = new RelayCommand<KeyEventArgs>(PreviewKeyDown_WindowExecute));
            }
        }

        /// <summary>
        /// Pressing Escape while a reader load runs asks for confirmation and then requests
        /// cancellation. The worker stops at its next check between entry points, and the completed
        /// handler reports this and removes the unpacked files.
        /// </summary>
        private void PreviewKeyDown_WindowExecute(KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                if (bwFindData != null && bwFindData.IsBusy)
                {
                    if (MessageBox.Show("Вы уверены ,что хотите прервать загрузку?", "Загрузка таксономии",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        bwFindData.CancelAsync();
                    }
                }
            }
        }


        #region IDataErrorInfo Members

        /// <summary>
        /// No validation: every property reports no error.
        /// </summary>
        public string this[string columnName]
        {
            get { return null; }
        }

        public string Error
        {
            get { return null; }
        }

        #endregion

        #region SendViewModel

        public ItemListTaxomInfo Taxonomy_xml
        {
            get { return _taxonomy_xml; }
            set
            {
                _taxonomy_xml = value;
                RaisePropertyChanged(() => Taxonomy_xml);
            }
        }

        public string Arhiv
        {
            get { return arhiv; }
            set
            {
                // Assigning the same value raises no change notification.
                if (arhiv == value) return;
                arhiv = value;
                RaisePropertyChanged(() => Arhiv);
            }
        }

        /// <summary>
        /// Reads and writes _cup directly; the constructor fills in a default when it is blank.
        /// </summary>
        public string PathLoc_TaxonomyXml
        {
            get { return _cup.UrlFileTaxonomForLocalUpdate; }
            set
            {
                _cup.UrlFileTaxonomForLocalUpdate = value;
                RaisePropertyChanged(() => PathLoc_TaxonomyXml);
            }
        }

        public bool IsAutoUpdateTaxonom
        {
            get { return _cup.IsAutoUpdateTaxonom; }
            set
            {
                _cup.IsAutoUpdateTaxonom = value;
                RaisePropertyChanged(() => IsAutoUpdateTaxonom);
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

        /// <summary>
        /// Clearing the flag also restores the default busy text.
        /// </summary>
        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                _isBusy = value;
                if (!_isBusy) BusyContent = "Идет загрузка...";
                RaisePropertyChanged(() => IsBusy);
            }
        }


        /// <summary>
        /// True when nothing is being installed or when the described version is already the
        /// current one, which is the same test LoadTaxonomy uses to refuse a reinstall.
        /// </summary>
        public bool Ok
        {
            get
            {
                if (Taxonomy_xml == null)
                {
                    return true;
                }

                var listQH = ListFile.Where(f1 => !f1.EndDate.HasValue);
                ItemListTaxomInfo qelem = listQH.Any() ? listQH.Last() : null;
                if (qelem != null && qelem.Ver == Taxonomy_xml.Ver)
                {
                    return true;
                }

                return false;
            }
            set
            {
                _ok = value;
            }
        }

        /// <summary>
        /// Stored in _cup; this is the path that SaveConfigUpdateProgExecute checks before saving.
        /// </summary>
        public string UrlFileTaxonomForAutoUpdate
        {
            get { return _cup.UrlFileTaxonomForAutoUpdate; }
            set
            {
                _cup.UrlFileTaxonomForAutoUpdate = value;
                RaisePropertyChanged(() => UrlFileTaxonomForAutoUpdate);
            }
        }

        #endregion
    }
}
