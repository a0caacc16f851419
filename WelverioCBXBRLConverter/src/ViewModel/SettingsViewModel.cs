using System;
using System.Collections.Generic;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using WMM.Tapioca.Utilities;
using Welverio.CB.XBRL_Converter.Config;

namespace Welverio.CB.XBRL_Converter.ViewModel
{
    /// <summary>
    /// The settings dialog edits the given settings in place; its opener saves them when the
    /// dialog closes with success.
    /// </summary>
    public class SettingsViewModel : ViewModelBase
    {
        /// <summary>
        /// The given instance is bound and edited directly. Nothing here copies or restores it, so
        /// changes made before Cancel stay on that object.
        /// </summary>
        public SettingsViewModel(CommonSettings settings)
        {
            Settings = settings;
        }

        public CommonSettings Settings { get; }

        public IEnumerable<MessageRole> AvailableRoles
        {
            // These are the roles the dialog offers for choice.
            get { return MessageRole.GetValues(); }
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
            if (RejectAction != null)
            {
                RejectAction();
            }
        }

        /// <summary>
        /// Set only signals the opener. Writing the settings anywhere is left to SuccessAction.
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
