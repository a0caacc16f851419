using System;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;

namespace Welverio.CB.XBRL_Converter.ViewModel
{
    /// <summary>
    /// The choice the decimals dialog hands back: a value, and whether it sets the facts'
    /// decimals or their precision.
    /// </summary>
    public class DecimalPrecisionViewModel : ViewModelBase
    {
        /// <summary>
        /// The dialog opens with decimals selected and a value of 0.
        /// </summary>
        private bool _isDecimalSelected = true;
        private int _value;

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

        private RelayCommand _setCommand;
        public ICommand SetCommand
        {
            get { return _setCommand ?? (_setCommand = new RelayCommand(SetCommandExecute)); }
        }

        private RelayCommand _cancelCommand;
        public ICommand CancelCommand
        {
            get { return _cancelCommand ?? (_cancelCommand = new RelayCommand(CancelCommandExecute)); }
        }

        private void CancelCommandExecute()
        {
            // With no RejectAction assigned, cancel does nothing.
            if (RejectAction != null)
            {
                RejectAction();
            }
        }

        /// <summary>
        /// Set only fires SuccessAction. The caller reads IsDecimalSelected and Value from here,
        /// and Value is not range-checked.
        /// </summary>
        private void SetCommandExecute()
        {
            if (SuccessAction != null)
            {
                SuccessAction();
            }
        }
    }
}
