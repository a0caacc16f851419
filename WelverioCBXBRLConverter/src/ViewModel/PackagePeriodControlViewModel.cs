using System;
using System.Windows.Input;
using CommonServiceLocator;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Microsoft.Win32;
using Welverio.CB.XBRL_Converter.Model;

namespace Welverio.CB.XBRL_Converter.ViewModel
{
    /// <summary>
    /// Adds a previous period to the open package, or edits one: its name, its dates and the
    /// XBRL file that holds its report. A new period is added to the package's periods before
    /// SuccessAction gets it; an edited one gets the new values only on success.
    /// </summary>
    public class PackagePeriodControlViewModel : ViewModelBase
    {
        private readonly bool _isNew;
        private readonly ContextPeriod _periodEdit;
        private string _name = "";
        private DateTime? _startDate;
        private DateTime? _endDate;
        private string _xbrlFileName = "";

        /// <summary>
        /// A null periodEdit starts with empty fields. The fields copy periodEdit's values, so the
        /// period itself changes only when Save runs, and Cancel leaves it as it was.
        /// </summary>
        public PackagePeriodControlViewModel(bool isNew, ContextPeriod periodEdit)
        {
            _isNew = isNew;
            _periodEdit = periodEdit;
            if (periodEdit != null)
            {
                _name = periodEdit.Name;
                _startDate = periodEdit.StartDate;
                _endDate = periodEdit.EndDate;
                // A null file name becomes "", and the setter does the same, so XbrlFileName never
                // returns null.
                _xbrlFileName = periodEdit.XbrlFileName ?? "";
            }
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; RaisePropertyChanged("Name"); }
        }

        public DateTime? StartDate
        {
            get { return _startDate; }
            set { _startDate = value; RaisePropertyChanged("StartDate"); }
        }

        public DateTime? EndDate
        {
            get { return _endDate; }
            set { _endDate = value; RaisePropertyChanged("EndDate"); }
        }

        public string XbrlFileName
        {
            get { return _xbrlFileName; }
            set { _xbrlFileName = value ?? ""; RaisePropertyChanged("XbrlFileName"); }
        }

        private Action _rejectAction;
        public Action RejectAction
        {
            get { return _rejectAction; }
            set
            {
                _rejectAction = value;
                RaisePropertyChanged("RejectAction");
            }
        }

        private Action<ContextPeriod> _successAction;
        public Action<ContextPeriod> SuccessAction
        {
            get { return _successAction; }
            set
            {
                _successAction = value;
                RaisePropertyChanged("SuccessAction");
            }
        }

        private RelayCommand _browseXbrlFileCommand;
        public ICommand BrowseXbrlFileCommand
        {
            get { return _browseXbrlFileCommand ?? (_browseXbrlFileCommand = new RelayCommand(BrowseXbrlFile)); }
        }

        private RelayCommand _saveCommand;
        /// <summary>
        /// A period keeps both its dates, so saving waits for them.
        /// </summary>
        public ICommand SaveCommand
        {
            // Save reads .Value on both dates, so this guard keeps Save from throwing when a date
            // is left empty.
            get { return _saveCommand ?? (_saveCommand = new RelayCommand(Save, () => StartDate.HasValue && EndDate.HasValue)); }
        }

        private RelayCommand _cancelCommand;
        public ICommand CancelCommand
        {
            get { return _cancelCommand ?? (_cancelCommand = new RelayCommand(CancelCommandExecute)); }
        }

        private static PackageModel OpenPackage
        {
            // This is null unless the main view model is a MainViewModel. Save for a new period
            // therefore needs one with a package open.
            get { return (ServiceLocator.Current.GetInstance<CommonInfrastructure.IMainViewModel>() as MainViewModel)?.Package; }
        }

        private void CancelCommandExecute()
        {
            if (RejectAction != null)
            {
                RejectAction();
            }
        }

        private void BrowseXbrlFile()
        {
            // The first filter entry shows .xbrl and .xml files, and the second shows all files.
            var dialog = new OpenFileDialog { Filter = "XBRL (*.xbrl;*.xml)|*.xbrl;*.xml|Все файлы (*.*)|*.*" };
            if (dialog.ShowDialog() == true)
            {
                XbrlFileName = dialog.FileName;
            }
        }

        private void Save()
        {
            // When editing, the same instance is changed in place. Otherwise a fresh period is
            // filled in.
            var period = _periodEdit ?? new ContextPeriod();
            period.Name = Name;
            period.StartDate = StartDate.Value;
            period.EndDate = EndDate.Value;
            period.XbrlFileName = XbrlFileName;
            // The period is added before SuccessAction runs, so the callback already finds it
            // among the package's periods.
            if (_isNew)
            {
                OpenPackage.ContextPeriods.Add(period);
            }
            if (SuccessAction != null)
            {
                SuccessAction(period);
            }
        }
    }
}
