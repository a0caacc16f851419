using System;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;

namespace Welverio.CB.XBRL_Converter.ViewModel
{
    /// <summary>
    /// A dialog's view model: its opener sets what closing it means, with or without success.
    /// CancelCommand closes it without.
    /// </summary>
    public abstract class DialogViewModelBase : ViewModelBase
    {
        protected DialogViewModelBase()
        {
            CancelCommand = new RelayCommand(() => RejectAction?.Invoke());
        }

        public Action RejectAction { get; set; }

        public Action SuccessAction { get; set; }

        public ICommand CancelCommand { get; }
    }
}
