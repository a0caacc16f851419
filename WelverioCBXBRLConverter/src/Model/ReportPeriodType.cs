/*
 * Describes a kind of reporting period by Id and Name, together with its entry points and the
 * periods belonging to it. Id and Name raise PropertyChanged on each assignment, while EntryPoint
 * and OdsEntryPoints change silently.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace Welverio.CB.XBRL_Converter.Model
{
    public class ReportPeriodType : INotifyPropertyChanged
    {
        string _id;
        string _name;
        EntryPoint _entryPoint;
        List<EntryPoint> _odsEntryPoints;

        /// <summary>
        /// Excluded from XML serialization, so a deserialized instance has this null until code
        /// fills it.
        /// </summary>
        [XmlIgnore]
        public IEnumerable<ReportPeriod> ReportPeriodes { get; set; }

        /// <summary>
        /// ReportPeriod.StartDate branches on this value and handles "w", "d", "r" and "s"
        /// specially.
        /// </summary>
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

        public EntryPoint EntryPoint
        {
            get { return _entryPoint; }
            set { _entryPoint = value; }
        }

        public List<EntryPoint> OdsEntryPoints
        {
            get { return _odsEntryPoints; }
            set { _odsEntryPoints = value; }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }
    }
}
