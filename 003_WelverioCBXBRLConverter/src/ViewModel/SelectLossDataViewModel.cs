using System.Windows.Input;
using GalaSoft.MvvmLight.CommandWpf;

namespace Welverio.CB.XBRL_Converter.ViewModel
{
    /// <summary>
    /// When a package's period moves to a start in January, its data for the period itself and
    /// for the year to date fall onto one period: the user picks which of the two is kept.
    /// IsCheckCurrentReportPeriod true keeps the data of the report period.
    /// </summary>
    public class SelectLossDataViewModel : DialogViewModelBase
    {
        private bool _isCheckCurrentReportPeriod = true;

        /// <param name="reportPeriodType">The package's period type; the choice reads the same for each.</param>
        public SelectLossDataViewModel(string reportPeriodType)
        {
            ApplyCommand = new RelayCommand(() => SuccessAction?.Invoke());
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

        public ICommand ApplyCommand { get; }
    }
}
