using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Xml.Serialization;
using GalaSoft.MvvmLight.CommandWpf;
using Welverio.CB.XBRL_Converter.Config;
using Welverio.CB.XBRL_Converter.Log;
using Welverio.CB.XBRL_Converter.ViewModel;

namespace Welverio.CB.XBRL_Converter.Model
{
    /// <summary>
    /// The installed and offered taxonomy versions, kept in the section taxonomiesGroup/Taxonomies
    /// of the program's configuration. The update server lists its versions in update.xml (an
    /// XmlSerializer list of ItemListTaxomInfo) at the section's Url and serves each version as
    /// &lt;Url&gt;&lt;version&gt;.zip. A version archive (downloaded from the server, or Arhiv on
    /// disk) is installed by UpdateTaxonomiesViewModel's own steps (UpdateTaxonom,
    /// LoadFile_HttpCommand): unpacked into Taxonomies\&lt;version&gt;, its entry points merged and
    /// loaded through the taxonomy reader; the version they then add to ListFile is recorded here
    /// as complete. DataContext of View/TaxonomyUpdateControl.
    /// </summary>
    public class TaxonomyController : UpdateTaxonomiesViewModel
    {
        public const string SECTION_NAME = "taxonomiesGroup/Taxonomies";

        private const string UPDATE_FILE_NAME = "update.xml";

        /// <summary>
        /// Raised when UpdateTaxonomies() has rewritten the program's section.
        /// </summary>
        private static event Action Updated;

        private Configuration _configuration;
        private ObservableCollection<TaxonomyDescription> _taxonomies;
        private WebClient _client;
        private RelayCommand _updateFromSiteCommand;
        private RelayCommand<TaxonomyDescription> _loadFromSiteCommand;
        private RelayCommand _saveCommand;
        private RelayCommand _cancelCommand;

        public TaxonomyController() : this(ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None))
        {
            Updated += () => Reload(ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None));
        }

        public TaxonomyController(Configuration configuration) : base(false)
        {
            Reload(configuration);
            ListFile.CollectionChanged += ListFile_CollectionChanged;
        }

        public ICommand UpdateFromSiteCommand
        {
            get { return _updateFromSiteCommand ?? (_updateFromSiteCommand = new RelayCommand(UpdateFromSiteCommandExecute)); }
        }

        public ICommand LoadFromSiteCommand
        {
            get { return _loadFromSiteCommand ?? (_loadFromSiteCommand = new RelayCommand<TaxonomyDescription>(LoadFromSiteCommandExecute)); }
        }

        public ICommand SaveCommand
        {
            get { return _saveCommand ?? (_saveCommand = new RelayCommand(SaveCommandExecute)); }
        }

        public ICommand CancelCommand
        {
            get { return _cancelCommand ?? (_cancelCommand = new RelayCommand(CancelCommandExecute)); }
        }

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
        /// True while a version is being installed or the list updated.
        /// </summary>
        public bool IsAdonerBusy
        {
            get { return IsBusy; }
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
        /// The archive steps add the version they have installed to ListFile; it is recorded in
        /// the section as complete, with the archive it came from.
        /// </summary>
        private void ListFile_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action != NotifyCollectionChangedAction.Add)
            {
                return;
            }
            foreach (ItemListTaxomInfo info in e.NewItems)
            {
                int version;
                if (int.TryParse(info.Ver, out version))
                {
                    var description = Section.TaxonomyDescriptions.ByVersion(version) ?? Section.TaxonomyDescriptions.Add(new TaxonomyDescription { Version = version });
                    Describe(description, info);
                    description.Archive = Arhiv;
                    description.Complete = true;
                }
            }
            Save(_configuration);
            Reload(_configuration);
        }

        /// <summary>
        /// Asks the running download of a version archive to stop (Esc on the busy indicator).
        /// </summary>
        public void StopCommandExecute()
        {
            if (_client != null)
            {
                _client.CancelAsync();
            }
        }

        private async void UpdateFromSiteCommandExecute()
        {
            IsBusy = true;
            BusyContent = "Обновление списка версий...";
            string error = "";
            try
            {
                await Task.Run(() => UpdateTaxonomies(_configuration));
            }
            catch (Exception ex)
            {
                Logger.Log.Error("TaxonomyController", ex);
                error = ex.Message;
            }
            IsBusy = false;
            Reload(_configuration);
            ShowMessage(error == "" ? "Операция выполнена" : error, error == "");
        }

        /// <summary>
        /// Downloads the version's archive into Temp, then installs it as an archive from disk.
        /// </summary>
        private async void LoadFromSiteCommandExecute(TaxonomyDescription description)
        {
            string archivePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Temp", description.Version + ".zip");
            IsBusy = true;
            BusyContent = "Загрузка архива таксономии...";
            try
            {
                using (_client = new WebClient { Proxy = WebRequest.DefaultWebProxy })
                {
                    await _client.DownloadFileTaskAsync(description.Archive, archivePath);
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error("TaxonomyController", ex);
                IsBusy = false;
                ShowMessage(ex.Message, false);
                return;
            }
            finally
            {
                _client = null;
            }
            Arhiv = archivePath;
            UpdateTaxonom();
        }

        private void SaveCommandExecute()
        {
            Save(_configuration);
            if (SuccessAction != null)
            {
                SuccessAction();
            }
        }

        private void CancelCommandExecute()
        {
            if (RejectAction != null)
            {
                RejectAction();
            }
        }

        private static void ShowMessage(string text, bool success)
        {
            System.Windows.MessageBox.Show(text, success ? "Информация" : "Ошибка", System.Windows.MessageBoxButton.OK,
                success ? System.Windows.MessageBoxImage.Information : System.Windows.MessageBoxImage.Error);
        }
    }
}
