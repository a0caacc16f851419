using System.Collections.Generic;
using System.Windows.Input;
using GalaSoft.MvvmLight.CommandWpf;
using WMM.Tapioca.Utilities;
using Welverio.CB.XBRL_Converter.Config;

namespace Welverio.CB.XBRL_Converter.ViewModel
{
    /// <summary>
    /// The settings dialog edits the given settings in place; its opener saves them when the
    /// dialog closes with success.
    /// </summary>
    public class SettingsViewModel : DialogViewModelBase
    {
        public SettingsViewModel(CommonSettings settings)
        {
            Settings = settings;
            SetCommand = new RelayCommand(() => SuccessAction?.Invoke());
        }

        public CommonSettings Settings { get; }

        public IEnumerable<MessageRole> AvailableRoles
        {
            get { return MessageRole.GetValues(); }
        }

        public ICommand SetCommand { get; }
    }
}
