/*
 * Describes a report type by Id, Name and NFOTypeId, and lists the period types it offers. Each of
 * the three text properties raises PropertyChanged on every assignment, even when the value does
 * not change.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace Welverio.CB.XBRL_Converter.Model
{
    public class ReportType : INotifyPropertyChanged
    {
        string _id;
        string _nFOTypeId;
        string _name;

        /// <summary>
        /// Skipped by XmlSerializer, so it stays null after loading from XML until code assigns it.
        /// </summary>
        [XmlIgnore]
        public IEnumerable<ReportPeriodType> ReportPeriodTypes { get; set; }

        public string Id
        {
            get { return _id; }
            set
            {
                _id = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Id"));
            }
        }

        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Name"));
            }
        }

        public string NFOTypeId
        {
            get { return _nFOTypeId; }
            set
            {
                _nFOTypeId = value;
                OnPropertyChanged(new PropertyChangedEventArgs("NFOTypeId"));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged only when a handler is attached. The setters pass in the args so
        /// that each one names its own property.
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
