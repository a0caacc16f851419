using System;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;

namespace Welverio.CB.XBRL_Converter.ViewModel
{
    /// <summary>
    /// Asks how to export when some reports have more branches than the set limit: all of them,
    /// only the others, or not at all. ExportMode holds the answer.
    /// </summary>
    public class CheckModeExportToExcelControlViewModel : ViewModelBase
    {
        public string Message { get; set; }

        public ExportToExcelMode ExportMode { get; private set; }

        private Action _fullModeExportAction;
        public Action FullModeExportAction
        {
            get { return _fullModeExportAction; }
            set
            {
                _fullModeExportAction = value;
                RaisePropertyChanged("FullModeExportAction");
            }
        }

        private Action _specificModeExportAction;
        public Action SpecificModeExportAction
        {
            get { return _specificModeExportAction; }
            set
            {
                _specificModeExportAction = value;
                RaisePropertyChanged("SpecificModeExportAction");
            }
        }

        private Action _cancelAction;
        public Action CancelAction
        {
            get { return _cancelAction; }
            set
            {
                _cancelAction = value;
                RaisePropertyChanged("CancelAction");
            }
        }

        private RelayCommand _fullModeExportCommand;
        public ICommand FullModeExportCommand
        {
            // Each command is created once on first access, so every binding shares one instance.
            get { return _fullModeExportCommand ?? (_fullModeExportCommand = new RelayCommand(FullModeExportCommandExecute)); }
        }

        private RelayCommand _specificModeExportCommand;
        public ICommand SpecificModeExportCommand
        {
            get { return _specificModeExportCommand ?? (_specificModeExportCommand = new RelayCommand(SpecificModeExportCommandExecute)); }
        }

        private RelayCommand _cancelCommand;
        public ICommand CancelCommand
        {
            get { return _cancelCommand ?? (_cancelCommand = new RelayCommand(CancelCommandExecute)); }
        }

        private void FullModeExportCommandExecute()
        {
            // ExportMode is set before the callback runs, so the callback can read the choice.
            ExportMode = ExportToExcelMode.FullMode;
            // With no action assigned, the command only records the mode.
            if (FullModeExportAction != null)
            {
                FullModeExportAction();
            }
        }

        private void SpecificModeExportCommandExecute()
        {
            ExportMode = ExportToExcelMode.SpecificMode;
            if (SpecificModeExportAction != null)
            {
                SpecificModeExportAction();
            }
        }

        /// <summary>
        /// Cancel leaves ExportMode as it was. Only the two export commands set it, so after a
        /// cancel it does not hold an answer.
        /// </summary>
        private void CancelCommandExecute()
        {
            if (CancelAction != null)
            {
                CancelAction();
            }
        }
    }
}
