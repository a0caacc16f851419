/*
 * A bindable file entry whose DisplayName shows the description when it is not blank and otherwise
 * falls back to the name.
 */
using System;
using System.ComponentModel;

namespace Welverio.CB.XBRL_Converter.Model
{
    [Serializable]
    public class FileItem : INotifyPropertyChanged
    {
        private string _name;
        private string _description;

        public event PropertyChangedEventHandler PropertyChanged;

        #region props

        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                // DisplayName has no setter, so each setter that affects it also raises its change
                // for bound views; events fire even when the value is unchanged.
                OnPropertyChanged(new PropertyChangedEventArgs("Name"));
                OnPropertyChanged(new PropertyChangedEventArgs("DisplayName"));
            }
        }

        public string Description
        {
            get { return _description; }
            set
            {
                _description = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Description"));
                OnPropertyChanged(new PropertyChangedEventArgs("DisplayName"));
            }
        }

        public string DisplayName
        {
            get
            {
                // Example: Description "   " counts as blank, so Name is returned.
                if (!string.IsNullOrWhiteSpace(Description))
                {
                    return Description;
                }
                return Name;
            }
        }

        #endregion props

        /// <summary>
        /// Public, so outside code can also raise change notifications for this item.
        /// </summary>
        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }
    }
}
