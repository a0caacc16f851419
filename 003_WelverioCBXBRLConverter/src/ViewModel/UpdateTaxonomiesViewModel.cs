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
    public class UpdateTaxonomiesViewModel : TaxonomyController, IDataErrorInfo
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
        private ConfigUpdateProg _cup;
        private string arhiv;
        private BackgroundWorker bwFindData;

        private RelayCommand<KeyEventArgs> _previewKeyDownWindow;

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

            private bool LoadTaxonomy(string archivePath)
        {
            try
            {
                // The version folder name comes from Taxonomy_xml.Ver, so nothing can be extracted
                // until the archive's version description has been read.
                if (Taxonomy_xml == null)
                {
                    MessageBox.Show("Загрузите taxonomy_xml ", "Ошибка", MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return false;
                }

                var listQH = ListFile.Where(f1 => !f1.EndDate.HasValue);
                // The current version is the last history entry with no end date; entries that
                // already have an end date are closed versions.
                ItemListTaxomInfo qelem = listQH.Any() ? listQH.Last() : null;
                // Reloading the version that is already current is refused before anything on disk
                // is touched, so its unpacked files are not deleted and re-extracted.
                if (qelem != null && qelem.Ver == Taxonomy_xml.Ver)
                {
                    MessageBox.Show("Эта версия таксономии уже загружена и является текущей",
                        "Информация", MessageBoxButton.OK, MessageBoxImage.Information);
                    return false;
                }


                ExtractTaxonomy(archivePath, GetVersionDirectotyPath());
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

        private string GetVersionDirectotyPath()
        {
            return GetVersionDirectoryPath(Taxonomy_xml.Ver);
        }

        /// <summary>
        /// This writes an entry_point.xml listing every .xsd file found one level below the version
        /// folder. Files in the version root itself or in deeper folders are not listed.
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


            var dirs = new DirectoryInfo(dirVersionTaxonomyXml);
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


            Directory.CreateDirectory(dirVersionTaxonomyXml);
            var fileName = Path.Combine(dirVersionTaxonomyXml, "entry_point.xml");
            var mySerializer = new XmlSerializer(typeof(HashSet<EntryPoint>));
            using (FileStream fs = new FileStream(fileName, FileMode.Create, FileAccess.Write))
            {
                mySerializer.Serialize(fs, entryPoint);
            }
        }

        /// <summary>
        /// The taxonomy is prepared on a BackgroundWorker so that the UI stays responsive. The busy
        /// indicator is turned off in the completion handler.
        /// </summary>
        public void LoadTaxonomyReaderCommandExecute()
        {
         
            try
            {
                IsAdonerBusy = true;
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

            // This reads the cancellation flag but takes no action on it.
            _ = worker.CancellationPending;
        }

        private void BwFindData_RunWorkerCompleted(
            object sender, RunWorkerCompletedEventArgs e)
        {
            IsAdonerBusy = false;

            var result = e.Result;
            // The worker reports success as an empty string. Any other text is the error to show,
            // and the partly prepared version folder is then removed.
            if ( result.ToString() != "")
            {
                MessageBox.Show("Ошибка загрузки: \r\n" + e.Result, "Ошибка", MessageBoxButton.OK,
                    MessageBoxImage.Error);
                RemoveExtractedFiles();

                return;
            }

            var listQH = ListFile.Where(f1 => !f1.EndDate.HasValue);
            ItemListTaxomInfo qelem = listQH.Any() ? listQH.Last() : null;
            if (qelem != null)
            {
                // The previous current version is closed on the day before the new version starts,
                // so the date ranges do not overlap. This requires StartDate to have a value.
                qelem.EndDate = Taxonomy_xml.StartDate.Value.AddDays(-1);
            }

            // The new version becomes the last open entry, which makes it current for the checks
            // in LoadTaxonomy and Ok.
            ListFile.Add(Taxonomy_xml);

            var fileName =
                Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                    @"Config\SaveHistoryTaxonom.xml");

            // The whole history is rewritten on every successful load.
            var mySerializer = new XmlSerializer(typeof(ObservableCollection<ItemListTaxomInfo>));
            using (var fs = new FileStream(fileName, FileMode.Create, FileAccess.Write))
            {
                mySerializer.Serialize(fs, ListFile);
            }

            MessageBox.Show("Новая версия таксономии загружена", "Информация",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }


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

        private void BwFindData_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;

            // Cancellation is checked before any work starts. Once started, it is also checked
            // between entry points in LoadTaxonomyReaderCommandExecuteWait.
            if (worker.CancellationPending)
            {
                e.Cancel = true;
                return;
            }

            e.Result = LoadTaxonomyReaderCommandExecuteWait(worker);
        }

        private string LoadTaxonomyReaderCommandExecuteWait(BackgroundWorker _worker)
        {
            if (Taxonomy_xml == null)
            {
                return "Загрузите taxonomy_xml";
            }


            return LoadEntryPointsThroughReader(Taxonomy_xml.Ver, _worker);
        }

        private void Loadlst()
        //Загрузка списка стартовых данных таксономии
        {
            var fileName =
                Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                    @"Config\SaveHistoryTaxonom.xml");
            // On first run, an empty history file is created so that later saves and loads find
            // it.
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
            var fileName =
                Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                    @"Config\SaveHistoryTaxonom.xml");

            var mySerializer = new XmlSerializer(typeof(ObservableCollection<ItemListTaxomInfo>));
            using (var fs = new FileStream(fileName, FileMode.Create, FileAccess.Write))
            {
                mySerializer.Serialize(fs, ListFile);
            }
        }


        public ObservableCollection<ItemListTaxomInfo> ListFile
        {
            // The collection is created on first access, so callers never get null even when
            // nothing has been loaded.
            get { return _listFile ?? (_listFile = new ObservableCollection<ItemListTaxomInfo>()); }
            set { _listFile = value; }
        }

        public ICommand LoadFile_HttpCommand
        {
            get
            {
                // The command is enabled only once an archive path has been chosen.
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

        private void SaveConfigUpdateProgExecute()
        {
            if (_cup != null)
            {
                // Settings are saved only when the auto-update file path is filled in and points
                // to an existing file.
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
        /// This runs the whole archive import off the UI thread. Reading the description,
        /// extracting and merging happen inside the task. Preparation starts after the await, and
        /// only if LoadTaxonomy reported success.
        /// </summary>
        private async void LoadFile_HttpCommandExecute()
        {
            try
            {
                var flLoad = false;
                IsAdonerBusy = true;
                BusyContent = "Загружаю архив...";
                await Task.Factory.StartNew(() =>
                {
                    ReadOptions zrOptions = new ReadOptions() {Encoding = Encoding.GetEncoding("cp866")};
                    var zip = ZipFile.Read(Arhiv, zrOptions);
                    ZipEntry ze = null;
                    try
                    {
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
                        var tempTaxonomyFilexml = Path.Combine(dirTaxonomyTempProc, "taxonomy.xml");
                        // The old extracted description is removed first so that the item is read
                        // from this archive's copy.
                        if (File.Exists(tempTaxonomyFilexml))
                            File.Delete(tempTaxonomyFilexml);

                        ze.Extract(dirTaxonomyTempProc);
                        Taxonomy_xml = ItemListTaxomInfo.LoadItem(tempTaxonomyFilexml, Arhiv);

                        BusyContent = "Обработка таксономии...";
                        flLoad = LoadTaxonomy(Arhiv);
                    }

                    // The busy flag is cleared here because the reader preparation is a separate
                    // step that sets it again.
                    IsAdonerBusy = false;
                });
                if (flLoad)
                    LoadTaxonomyReaderCommandExecute();
            }
            catch (Exception exception)
            {
                Logger.Log.Error(exception);
            }
        }


        public void UpdateTaxonom()
        {
            LoadFile_HttpCommandExecute();
        }

        public ICommand PreviewKeyDown_Window
        {
            get
            {
                return _previewKeyDownWindow ??
                       (_previewKeyDownWindow = new RelayCommand<KeyEventArgs>(PreviewKeyDown_WindowExecute));
            }
        }

        private void PreviewKeyDown_WindowExecute(KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Escape asks for confirmation only while preparation is running. Otherwise the
                // key is ignored.
                if (bwFindData != null && bwFindData.IsBusy)
                {
                    if (MessageBox.Show("Вы уверены ,что хотите прервать загрузку?", "Загрузка таксономии",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        // This only requests cancellation. The worker stops at its next check.
                        bwFindData.CancelAsync();
                    }
                }
            }
        }


        #region IDataErrorInfo Members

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
                // An unchanged value raises no notification, so command re-queries are not
                // triggered needlessly.
                if (arhiv == value) return;
                arhiv = value;
                RaisePropertyChanged(() => Arhiv);
            }
        }

        public string PathLoc_TaxonomyXml
        {
            // These properties write straight into the update settings object. Nothing is
            // persisted until SaveObj runs.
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

        /// <summary>
        /// Ok is true when no description is loaded, or when the loaded version is already the
        /// current one. It is false when a different version is pending. The setter stores a value
        /// that the getter never reads.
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
