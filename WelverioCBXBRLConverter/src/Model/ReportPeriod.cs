/*
 * Models a reporting period with a start and end date, plus a second "package" pair of dates that
 * the setters compare to keep the order valid. Setting StartDate reads the period type's Id to
 * derive the end date or the package start. It then undoes the change with an error dialog if the
 * package start falls after the package end. The dates and the selection and expansion flags raise
 * PropertyChanged for bound views, and the display name is the end date as day.month.
 */
using System;
using System.ComponentModel;

namespace Welverio.CB.XBRL_Converter.Model
{
    public class ReportPeriod : INotifyPropertyChanged
    {
        DateTime _startDate;
        DateTime _endDate;

        DateTime _startDatePackage;
        DateTime _endDatePackage;

        ReportPeriodType _reportPeriodType;
        EntryPoint _entryPoint;

        public EntryPoint EntryPoint
        {
            get { return _entryPoint; }
            set { _entryPoint = value; }
        }

        public DateTime EndDate
        {
            get { return _endDate; }
            set
            {
                // The check applies only once a package start exists; while it is
                // DateTime.MinValue any end date is accepted. A rejected value leaves _endDate
                // unchanged and raises no event.
                if (_startDatePackage != DateTime.MinValue)
                {
                    if (value < _startDatePackage)
                    {
                        System.Windows.MessageBox.Show("Дата окончания периода не может быть больше даты начала периода.", "Ошибка", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                        return;
                    }
                }
                _endDate = value;
                // The package end tracks EndDate, and the StartDate setter validates against it.
                _endDatePackage = _endDate;
                OnPropertyChanged(new PropertyChangedEventArgs("EndDate"));
            }
        }

        public DateTime StartDate
        {
            get { return _startDate; }
            set
            {
                // Prior values are saved so that a rejected start can be restored exactly.
                var lastStartDate = _startDate;
                var lastStartDatePackage = _startDatePackage;

                _startDate = value;

                // ReportPeriodType must be set before StartDate, or this throws
                // NullReferenceException. For "w", a start of 02.03 gives EndDate 08.03 through
                // the EndDate setter, which also moves the package end. An Id other than w, d, r
                // or s leaves the package start as it was.
                if (ReportPeriodType.Id == "w")
                {
                    _startDatePackage = _startDate;
                    EndDate = _startDate.AddDays(6);
                }

                if (ReportPeriodType.Id == "d")
                {
                    _startDatePackage = _startDate;
                    EndDate = _startDate;
                }
                if (ReportPeriodType.Id == "r" || ReportPeriodType.Id == "s")
                {
                    _startDatePackage = _startDate;
                }

                // With no package end yet (MinValue) any start is accepted. Otherwise a package
                // start after the package end is rolled back and no StartDate event is raised.
                if (_endDatePackage != DateTime.MinValue)
                {
                    if (_startDatePackage > _endDatePackage)
                    {
                        System.Windows.MessageBox.Show("Дата окончания периода не может быть больше даты начала периода.", "Ошибка", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                        _startDate = lastStartDate;
                        _startDatePackage = lastStartDatePackage;
                        return;
                    }
                }

                OnPropertyChanged(new PropertyChangedEventArgs("StartDate"));
            }
        }

        public ReportPeriodType ReportPeriodType
        {
            get { return _reportPeriodType; }
            set { _reportPeriodType = value; }
        }

        bool isSelected;

        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                if (isSelected != value)
                {
                    isSelected = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("IsSelected"));
                }
            }
        }

        bool isExpanded;

        public bool IsExpanded
        {
            get { return isExpanded; }
            set
            {
                if (isExpanded != value)
                {
                    isExpanded = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("IsExpanded"));
                }
            }
        }

        public string Name
        {
            get { return ToString(); }
        }

        public DateTime StartDatePackage { get { return _startDatePackage; } set { _startDatePackage = value; } }
        public DateTime EndDatePackage { get { return _endDatePackage; } set { _endDatePackage = value; } }


        public override string ToString()
        {
            return string.Format("{0}", EndDate.ToString("dd.MM"));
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
