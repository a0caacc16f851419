using System;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;

namespace Welverio.CB.XBRL_Converter.ViewModel
{
    /// <summary>
    /// When a package's period moves to a start in January, its data for the period itself and
    /// for the year to date fall onto one period: the user picks which of the two is kept.
    /// IsCheckCurrentReportPeriod true keeps the data of the report period.
    /// </summary>
    public class SelectLossDataViewModel : ViewModelBase
    {
        private bool _isCheckCurrentReportPeriod = true;

        /// <param name="reportPeriodType">The package's period type; the choice reads the same for each.</param>
        public SelectLossDataViewModel(string reportPeriodType)
        {
        }

        public bool IsCheckCurrentReportPeriod
        {
            get { return _isCheckCurrentReportPeriod; }
            set
            {
                _isCheckCurrentReportPeriod = value;
                RaisePropertyChanged("IsCheckCurrentReportPeriod");
            }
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

        private Action _successAction;
        public Action SuccessAction
        {
            get { return _successAction; }
            set
            {
                _successAction = value;
                RaisePropertyChanged("SuccessAction");
            }
        }

        private RelayCommand _applyCommand;
        public ICommand ApplyCommand
        {
            get { return _applyCommand ?? (_applyCommand = new RelayCommand(ApplyCommandExecute)); }
        }

        private RelayCommand _cancelCommand;
        public ICommand CancelCommand
        {
            get { return _cancelCommand ?? (_cancelCommand = new RelayCommand(CancelCommandExecute)); }
        }

        private void CancelCommandExecute()
        {
            if (RejectAction != null)
            {
                RejectAction();
            }
        }

        private void ApplyCommandExecute()
        {
            if (SuccessAction != null)
            {
                SuccessAction();
            }
        }
    }
}
