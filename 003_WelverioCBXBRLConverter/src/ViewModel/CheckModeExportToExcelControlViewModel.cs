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
        public CheckModeExportToExcelControlViewModel()
        {
            FullModeExportCommand = new RelayCommand(() => Choose(ExportToExcelMode.FullMode, FullModeExportAction));
            SpecificModeExportCommand = new RelayCommand(() => Choose(ExportToExcelMode.SpecificMode, SpecificModeExportAction));
            CancelCommand = new RelayCommand(() => CancelAction?.Invoke());
        }

        public string Message { get; set; }

        public ExportToExcelMode ExportMode { get; private set; }

        public Action FullModeExportAction { get; set; }

        public Action SpecificModeExportAction { get; set; }

        public Action CancelAction { get; set; }

        public ICommand FullModeExportCommand { get; }

        public ICommand SpecificModeExportCommand { get; }

        public ICommand CancelCommand { get; }

        private void Choose(ExportToExcelMode mode, Action action)
        {
            ExportMode = mode;
            action?.Invoke();
        }
    }
}
