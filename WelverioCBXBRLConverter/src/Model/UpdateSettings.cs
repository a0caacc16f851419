using System.ComponentModel;

namespace Welverio.CB.XBRL_Converter.Model
{
    /// <summary>
    /// Program update settings: ConfigUpdateProg.xml beside the program, and ConfigUpdateProgRem.xml
    /// on the update server, whose Version ("a.b.c.d") and UpdateDirectory (the archive's path under
    /// UpdateUrl) describe the newest program.
    /// </summary>
    public class UpdateSettings : INotifyPropertyChanged
    {
        private string _updateUrl;
        private string _updateDirectory;
        private string _version;
        private bool _isAutoUpdate;

        public event PropertyChangedEventHandler PropertyChanged;

        public string UpdateUrl
        {
            get { return _updateUrl; }
            set { _updateUrl = value; OnPropertyChanged("UpdateUrl"); }
        }

        public string UpdateDirectory
        {
            get { return _updateDirectory; }
            set { _updateDirectory = value; OnPropertyChanged("UpdateDirectory"); }
        }

        public string Version
        {
            get { return _version; }
            set { _version = value; OnPropertyChanged("Version"); }
        }

        public bool IsAutoUpdate
        {
            get { return _isAutoUpdate; }
            set { _isAutoUpdate = value; OnPropertyChanged("IsAutoUpdate"); }
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
