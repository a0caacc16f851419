/*
 * Supplies the data for an about-the-program view: on construction it reads the running assembly's
 * version number and the last-write time of its file, and sets a fixed display name. Each property
 * raises a change notification when it is set, so bound controls pick up the values. The return
 * command passes control back to whatever delegate the owner assigned to RejectAction.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Welverio.CB.XBRL_Converter.Log;

namespace Welverio.CB.XBRL_Converter.ViewModel
{
    public sealed class InformationProgramControlViewModel : ViewModelBase
    {

        #region Поля
        private string _name;
        private DateTime? _lastUpdate;
        private string _versionNumber;
        private Action _rejectAction;
        private RelayCommand _returnInformationProgramCommand;
        #endregion
        #region Конструктор

        public InformationProgramControlViewModel()
        {
            // Any failure while reading the assembly metadata is logged and swallowed, so the
            // object is still created; properties set before the failure keep their values and the
            // later ones stay null.
            try
            {
                VersionNumber = NumberVersion();
                // This is the write time of the assembly file on disk, in local time, so copying
                // or rebuilding the file changes it.
                LastUpdate = File.GetLastWriteTime(Assembly.GetExecutingAssembly().Location);
                Name = "ПО Конвертер";
            }
            catch (Exception ex)
            {
                Logger.Log.Error(ex);
            }
        }

        #endregion
        #region Методы

        /// <summary>
        /// Номер версии
        /// </summary>
        /// <returns></returns>
        public static string NumberVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        #endregion
        #region Свойства

        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                RaisePropertyChanged("Name");
            }
        }

        public DateTime? LastUpdate
        {
            get { return _lastUpdate; }
            set
            {
                _lastUpdate = value;
                RaisePropertyChanged("LastUpdate");
            }
        }

        public string VersionNumber
        {
            get { return _versionNumber; }
            set
            {
                _versionNumber = value;
                RaisePropertyChanged("VersionNumber");
            }
        }

        public Action RejectAction
        {
            get { return _rejectAction; }
            set
            {
                _rejectAction = value;
                RaisePropertyChanged("RejectAction");
            }
        }

        #endregion
        #region Команды

        /// <summary>
        /// Вернуться к информации о программе
        /// </summary>
        public ICommand ReturnInformationProgramCommand
        {
            get
            {
                // The command is created on first read and cached, so every binding gets the same
                // instance.
                return _returnInformationProgramCommand ??
                       (_returnInformationProgramCommand = new RelayCommand(ReturnInformationProgramCommandExecute));
            }
        }

        /// <summary>
        /// Выполнение команды вернуться к информации о программе
        /// </summary>
        private void ReturnInformationProgramCommandExecute()
        {
            try
            {
                // If RejectAction was never assigned, Invoke throws a NullReferenceException,
                // which is caught and logged below, and nothing else happens.
                RejectAction.Invoke();
            }
            catch (Exception ex)
            {
                Logger.Log.Error(ex);
            }
        }

        #endregion


    }
}
