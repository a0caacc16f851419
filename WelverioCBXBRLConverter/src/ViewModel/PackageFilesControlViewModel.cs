/*
 * Backs a dialog that adds a file to the loaded package or edits the description of a file already
 * listed. The user picks a file through Browse, which refuses certain executable and script
 * extensions. For an existing entry, FileEdit fills FilePath and Description instead, and IsNew
 * tells the two cases apart. On confirm, a new file is copied into the package folder, and the
 * package's file list gains an entry or has its description updated by file name. FilePath
 * validation is exposed through IDataErrorInfo, and the Add command stays disabled while FilePath
 * is blank.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using CommonServiceLocator;
using Welverio.CB.XBRL_Converter.Helpers;
using Welverio.CB.XBRL_Converter.Log;
using Welverio.CB.XBRL_Converter.Model;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

namespace Welverio.CB.XBRL_Converter.ViewModel
{
    public class PackageFilesControlViewModel : ViewModelBase, IDataErrorInfo
    {
        #region Подтипы
        public class FileType
        {
            public int Id { get; set; }
            public string Name { get; set; }
        }
        #endregion
        
        #region Атрибуты
        private Action _rejectAction;
        private Action _successAction;
        private RelayCommand _addFileToPackageCommand;
        private RelayCommand _cancelFileToPackageCommand;
        private RelayCommand _browseFileToPackageCommand;
        private string _filePath;
        private string _description;      
        private FileItem _fileEdit;      
        private bool _isNew;
        #endregion

        #region Конструдкторы

        /// <summary>
        /// Starting with empty strings keeps the validation message and the disabled Add command in
        /// effect until a path is chosen.
        /// </summary>
        public PackageFilesControlViewModel()
        {
            
            FilePath = string.Empty;
            Description = string.Empty;
        }
        #endregion

        #region Свойства

        public string FilePath
        {
            get
            {
                return _filePath;
            }
            set
            {
                _filePath = value;
                RaisePropertyChanged("FilePath");
            }
        }
        public string Description
        {
            get
            {
                return _description;
            }
            set
            {
                _description = value;
                RaisePropertyChanged("Description");
            }
        }
        #endregion

        #region Команды
        public Action RejectAction
        {
            get { return _rejectAction; }
            set
            {
                _rejectAction = value;
                RaisePropertyChanged("RejectAction");
            }
        }

        public Action SuccessAction
        {
            get { return _successAction; }
            set
            {
                _successAction = value;
                RaisePropertyChanged("SuccessAction");
            }
        }

        public System.Windows.Input.ICommand BrowseFileToPackageCommand
        {
            get { return _browseFileToPackageCommand ?? (_browseFileToPackageCommand = new RelayCommand(BrowseFileToPackageCommandExecute)); }
        }

        public System.Windows.Input.ICommand AddFileToPackageCommand
        {
            // CanExecute re-reads FilePath. With this RelayCommand from the WPF-specific
            // namespace, WPF's command manager triggers the requery, not FilePath's change
            // notification.
            get { return _addFileToPackageCommand ?? (_addFileToPackageCommand = new RelayCommand(AddFileToPackageCommandExecute, () => !string.IsNullOrWhiteSpace(FilePath))); }
        }

        public System.Windows.Input.ICommand CancelFileToPackageCommand
        {
            get
            {
                return _cancelFileToPackageCommand ?? (_cancelFileToPackageCommand = new RelayCommand(CancelFileToPackageCommandExecute));
            }
        }
        #endregion
        
        private void AddFileToPackageCommandExecute()
        {
            try
            {
                var fileInfo = new System.IO.FileInfo(FilePath);
                // A new file must exist because it is copied. When an existing entry is edited,
                // FilePath holds only the stored name, so existence is not checked.
                if (!IsNew || fileInfo.Exists)
                {
                    var mainViewModel = ServiceLocator.Current.GetInstance<CommonInfrastructure.IMainViewModel>() as MainViewModel;
                    if (mainViewModel != null && mainViewModel.Package != null)
                    {
                        var pathToPackage = mainViewModel.Package.PathForPackage;
                        if (IsNew)
                        {
                            // Only new files are copied into the package folder. An edit changes
                            // the list entry only.
                            FileOperations.CopyFile(fileInfo, pathToPackage);
                        }

                        var fileItem = new FileItem()
                        {
                            Name = System.IO.Path.GetFileName(FilePath),
                            Description = Description
                        };
                        // Entries are matched by exact file name alone. A new file whose name
                        // matches an existing entry is still copied, but only that entry's
                        // description changes.
                        if (mainViewModel.Package.Files.FirstOrDefault(x => x.Name == fileItem.Name) == null)
                        {
                            mainViewModel.Package.Files.Add(fileItem);
                        }
                        else
                        {
                            mainViewModel.Package.Files.FirstOrDefault(x => x.Name == fileItem.Name).Description =
                                Description;
                        }
                    }
                }
                // Runs whether or not an entry was added, including when no package is loaded or
                // the new file does not exist.
                SuccessAction.Invoke();
            }
            catch (Exception ex)
            {
                Logger.Log.Error(ex);
            }
        }

        private void BrowseFileToPackageCommandExecute()
        { 
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();
            if(dialog.ShowDialog() == true)
            {
                var extension = System.IO.Path.GetExtension(dialog.FileName).ToLowerInvariant();
                // The lower-cased extension is searched as a substring of the blocked list, and a
                // file with no extension is accepted without the search. A blocked type leaves
                // FilePath unchanged and shows an error.
                if (extension.Length == 0 || @".exe, .js, .jse, .jar, .cgi, .bat, .cmd, .hta, .msi, .vb, .vbs, .vbscript, .scr, .cpl, .pif, .lnk".IndexOf(extension) < 0)
                {
                    FilePath = dialog.FileName;
                }
                else
                {
                    MessageBox.Show("Файлы этих типов добавлять нельзя", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            
        }

        private void CancelFileToPackageCommandExecute()
        {
            try
            {
                RejectAction.Invoke();
            }
            catch (Exception ex)
            {
                Logger.Log.Error(ex);
            }
        }

        #region Методы для реализации проверки данных IDataErrorInfo
        
        /// <summary>
        /// Called per bound property name. Only FilePath has a rule, and an empty string means
        /// valid.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                string result = string.Empty;
                if (columnName == "FilePath" && string.IsNullOrWhiteSpace(FilePath))
                {
                    result = "Название файла не должно быть пустым.";
                }

                return result;
            }
        }

        /// <summary>
        /// Passing an empty name matches no rule, so this object-level error is always empty.
        /// </summary>
        public string Error
        {
            get
            {
                return this[string.Empty];
            }
        }

        public FileItem FileEdit
        {
            get
            {
                return _fileEdit;
            }
            set
            {
                _fileEdit = value;
                // Copies the item's name and description into the editable fields; null leaves the
                // fields as they were. FilePath then holds only a file name, which Add accepts
                // because existence is checked only when IsNew is true.
                if (_fileEdit != null)
                {
                    FilePath = _fileEdit.Name;
                    Description = _fileEdit.Description;
                }
            }
        }
        
        #endregion

        #region Методы для реализации работы с контролом из-под UI

        // Свойство имеет значение TRUE - если новый файл, и не TRUE - если заменяем существующий
        public bool IsNew
        {
            get { return _isNew; }
            set { _isNew = value; }
        }

        #endregion

    }
}
