using System.Windows.Input;
using GalaSoft.MvvmLight.CommandWpf;

namespace Welverio.CB.XBRL_Converter.ViewModel
{
    /// <summary>
    /// The choice the decimals dialog hands back: a value, and whether it sets the facts'
    /// decimals or their precision.
    /// </summary>
    public class DecimalPrecisionViewModel : DialogViewModelBase
    {
        private bool _isDecimalSelected = true;
        private int _value;

        public DecimalPrecisionViewModel()
        {
            SetCommand = new RelayCommand(() => SuccessAction?.Invoke());
        }

        public bool IsDecimalSelected
        {
            get { return _isDecimalSelected; }
            set
            {
                _isDecimalSelected = value;
                RaisePropertyChanged("IsDecimalSelected");
            }
        }

        public int Value
        {
            get { return _value; }
            set
            {
                _value = value;
                RaisePropertyChanged("Value");
            }
        }

        public ICommand SetCommand { get; }
    }
}
