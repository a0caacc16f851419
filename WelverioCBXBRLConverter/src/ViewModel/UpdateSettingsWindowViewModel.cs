/*
 * Loads the update settings from the XML file ConfigUpdateProg.xml next to the executing assembly,
 * creating that file with the URL from the app settings key updateAppUrl when it is missing, and
 * exposes those settings and the commands to the update settings window. An update comes either
 * from a zip archive the user picks or from a remote location: the remote XML descriptor
 * ConfigUpdateProgRem.xml is downloaded, its four-part version is compared with the assembly
 * version, the archive is downloaded into the Temp folder next to the assembly and extracted, and
 * Temp\Setup.exe is started before the process exits. The static AutoUpdateSoftware repeats the
 * remote path without the window and reads only the saved file. Changes on the Settings object
 * re-raise the CanSave, CanUrlUpdate and CanDirectoryUpdate notifications, and the command
 * predicates read those same properties. Saving writes the file on a background task first and
 * only then invokes the SaveAction supplied from outside.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Xml.Serialization;
using CommonInfrastructure;
using Ionic.Zip;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using CommonServiceLocator;
using Microsoft.Win32;
using Welverio.CB.XBRL_Converter.Model;
using Welverio.CB.XBRL_Converter.Log;

namespace Welverio.CB.XBRL_Converter.ViewModel
{
    /// <summary>
    /// Вью-модель окна настроек обновлений.
    /// </summary>
    public class UpdateSettingsWindowViewModel : ViewModelBase
    {
        #region Поля.

        /// <summary>Занятость приложения.</summary>
        private bool _isBusy;

        /// <summary>Заголовок занятости приложения.</summary>
        private string _busyHeader;

        /// <summary>Настройки обновлений.</summary>
        private UpdateSettings _settings;

        /// <summary>Путь к файлу конфигурации.</summary>
        private readonly string _filePath;

        /// <summary>Команда "Сохранить".</summary>
        private RelayCommand _saveEditableCommand;

        /// <summary>Команда "Отменить".</summary>
        private RelayCommand _cancelEditableCommand;

        /// <summary>Команда "Обновление из архива".</summary>
        private RelayCommand _updateFromArchiveCommand;

        /// <summary>Команда "Обновление из URL".</summary>
        private RelayCommand _updateFromUrlCommand;

        /// <summary>Команда "Установить URL по-умолчанию".</summary>
        private RelayCommand _setDeafultUrlCommand;

        /// <summary>Действие сохранения.</summary>
        private Action _saveAction;

        /// <summary>Действие отмены.</summary>
        private Action _cancelAction;

        #endregion
        
        /// <summary>
        /// Конструктор.
        /// </summary>
        public UpdateSettingsWindowViewModel()
        {
            // The outer catch takes anything the inner blocks let through. When the file could not
            // be read, Settings stays null, the subscription below throws, and the error is only
            // logged, which leaves a view model without settings. The properties and command
            // predicates that check Settings for null then report false.
            try
            {
                // IOExceptions raised while building the path or touching the file land in this
                // catch. A malformed XML file makes XmlSerializer throw InvalidOperationException,
                // which is not an IOException, so that case reaches the outer catch.
                try
                {
                    //Подготовка пути файла настроек.
                    _filePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "", @"ConfigUpdateProg.xml");

                    //Проверка наличия файла настроек.
                    if (File.Exists(_filePath))
                    {
                        // Only file-system errors are caught here, so an IOException while reading
                        // leaves Settings at its previous value, which is null in a constructor.
                        try
                        {
                            //Чтение файла настроек.
                            using (var stream = new FileStream(_filePath, FileMode.Open))
                            {
                                var xs = new XmlSerializer(typeof(UpdateSettings));
                                // Assigning through the property raises PropertyChanged for
                                // Settings. The handler for the object's own changes is attached
                                // only after this whole block, so it is attached to whichever
                                // object ends up in Settings.
                                Settings = (UpdateSettings)xs.Deserialize(stream);
                            }

                            //Проверка ссылки на обновление из конфигурационного файла.
                            if (string.IsNullOrWhiteSpace(Settings.UpdateUrl))
                            {
                                //Заполнение ссылки на обновление из конфигурационного файла.
                                try
                                {
                                    // A blank URL in the file is filled from the app settings in
                                    // memory only. The file keeps the blank value until the user
                                    // saves.
                                    Settings.UpdateUrl = System.Configuration.ConfigurationManager.AppSettings["updateAppUrl"];
                                }
                                catch (Exception exception)
                                {
                                    Logger.Log.Error(@"При чтении конфигурации обновления произошла ошибка получения ссылки на ресурс для обновления.", exception);
                                }
                            }
                        }
                        catch (IOException ioException)
                        {
                            // A locked or unreadable file is logged, and construction continues to
                            // the subscription step.
                            Logger.Log.Error(@"При чтении конфигурации обновления произошла ошибка файловой системы.", ioException);
                        }
                    }
                    else
                    {
                        //Получение ссылки на обновление из конфигурационного файла.
                        string updateUrl = string.Empty;
                        // With no file present, the default URL is taken from app settings. If
                        // that read fails, the URL stays an empty string.
                        try
                        {
                            // The AppSettings indexer returns null for a key that is absent, so
                            // UpdateUrl can be null as well as empty.
                            updateUrl = System.Configuration.ConfigurationManager.AppSettings["updateAppUrl"];
                        }
                        catch (Exception exception)
                        {
                            Logger.Log.Error(@"При чтении конфигурации обновления произошла ошибка получения ссылки на ресурс для обновления.", exception);
                        }
                        
                        //Создание файла конфигурации.
                        Settings = new UpdateSettings { UpdateUrl = updateUrl };
                        try
                        {
                            // The file was just found to be absent, so OpenOrCreate creates it new
                            // and the serialized settings become its whole content.
                            using (var tw = new FileStream(_filePath, FileMode.OpenOrCreate))
                            {
                                var xs = new XmlSerializer(typeof(UpdateSettings));
                                xs.Serialize(tw, Settings);
                            }
                        }
                        catch (IOException ioException)
                        {
                            // A failed write is only logged. The in-memory Settings object is
                            // still used, and the file is created on the next save.
                            Logger.Log.Error(@"При чтении конфигурации обновления произошла ошибка файловой системы.", ioException);
                        }
                    }

                }
                catch (IOException ioException)
                {
                    Logger.Log.Error(@"При чтении файла конфигурации произошла ошибка файловой системы", ioException);
                }
                
                //Инициализация обработчика события изменения свойств настроек.
                Settings.PropertyChanged += Settings_PropertyChanged;

                //Установка занятости соовтествующих кнопок.
                Settings_PropertyChanged(null, null);

                Logger.Log.Info("Инициализация модели обновления ПО");
            }
            catch (Exception exception)
            {
                // Clears the busy flag so that a failed construction does not leave the window
                // showing a busy state.
                IsBusy = false;
                Logger.Log.Error("При инициализации модели обновления ПО, произошла ошибка", exception);
            }
        }

        #region Свойства

        /// <summary>Свойство "Занятость приложения"</summary>
        public bool IsBusy
        {
            // Plain backing field. The setter always raises the notification, even when the value
            // has not changed.
            get { return _isBusy; }
            set
            {
                _isBusy = value;
                RaisePropertyChanged(() => IsBusy);
            }
        }

        /// <summary>Свойство "Заголовок занятости приложения".</summary>
        public string BusyHeader
        {
            // Text shown while IsBusy is true. The update commands set it to describe the current
            // step and reset it to an empty string.
            get { return _busyHeader; }
            set
            {
                _busyHeader = value;
                RaisePropertyChanged(() => BusyHeader);
            }
        }

        /// <summary>Свойство "Настройки обновлений."</summary>
        public UpdateSettings Settings
        {
            get { return _settings; }
            set
            {
                _settings = value;
                // Raising Settings makes bindings reread the whole object, for example after it is
                // loaded in the constructor.
                RaisePropertyChanged(() => Settings);
            }
        }

        /// <summary>True, если настройки обновлений можно сохранить.</summary>
        public bool CanSave
        {
            get
            {
                // A null Settings object means the constructor failed, so saving is refused.
                if (Settings != null)
                {
                    return !string.IsNullOrWhiteSpace(Settings.UpdateDirectory) ||
                           (!string.IsNullOrWhiteSpace(Settings.UpdateUrl) && Uri.IsWellFormedUriString(Settings?.UpdateUrl, UriKind.Absolute));
                }
                return false;
            }
        }

        /// <summary>True, если обновление по ссылке можно произвести.</summary>
        public bool CanUrlUpdate
        {
            get
            {
                // The null-conditional calls make a null Settings give false rather than throw.
                // The first test catches null or blank text before the URI check runs.
                return !string.IsNullOrWhiteSpace(Settings?.UpdateUrl) && Uri.IsWellFormedUriString(Settings?.UpdateUrl, UriKind.Absolute);
            }
        }

        /// <summary>True, если обновление с каталога для обновлений можно произвести.</summary>
        public bool CanDirectoryUpdate
        {
            get
            {
                // UpdateDirectory holds the full path of the zip file chosen in the dialog, so
                // File.Exists is used. A directory path or a deleted file gives false and disables
                // the archive command.
                return !string.IsNullOrWhiteSpace(Settings?.UpdateDirectory) && File.Exists(Settings?.UpdateDirectory);
            }
        }

        /// <summary>Действие сохранения.</summary>
        public Action SaveAction
        {
            // Supplied from outside and invoked after the settings are written. A null value is
            // skipped with ?.Invoke.
            get { return _saveAction; }
            set
            {
                _saveAction = value;
                RaisePropertyChanged(() => SaveAction);
            }
        }

        /// <summary>Действие отмены.</summary>
        public Action CancelAction
        {
            // Supplied from outside and invoked by the cancel command. A null value is skipped.
            get { return _cancelAction; }
            set
            {
                _cancelAction = value;
                RaisePropertyChanged(() => CancelAction);
            }
        }

        /// <summary>Команда "Выбор файла обновления".</summary>
        public ICommand ChooseUpdateFileCommand
        {
            // Every command is created lazily on first read and then reused. This one is enabled
            // only while a settings object exists, since its handler dereferences Settings.
            get { return _chooseUpdateFileCommand ?? (_chooseUpdateFileCommand = new RelayCommand(ChooseUpdateFileCommandExecute, () => Settings != null)); }
        }
        /// <summary>
        /// Backing field for ChooseUpdateFileCommand, filled on the first read of that property.
        /// </summary>
        private RelayCommand _chooseUpdateFileCommand;

        /// <summary>Команда "Сохранить".</summary>
        public ICommand SaveEditableCommand
        {
            // Enabled by the same rule as CanSave: a chosen file path or a valid absolute URL.
            get { return _saveEditableCommand ?? (_saveEditableCommand = new RelayCommand(SaveEditableCommandExecute, () => CanSave)); }
        }

        /// <summary>Команда "Отменить".</summary>
        public ICommand СancelEditableCommand
        {
            // Has no predicate, so cancel is always enabled.
            get { return _cancelEditableCommand ?? (_cancelEditableCommand = new RelayCommand(СancelEditableCommandExecute)); }
        }

        /// <summary>Команда "Обновление из файла".</summary>
        public ICommand UpdateFromArchiveCommand
        {
            // Enabled only while the chosen zip path points to an existing file.
            get { return _updateFromArchiveCommand ?? (_updateFromArchiveCommand = new RelayCommand(UpdateFromArchiveCommandExecute, () => CanDirectoryUpdate)); }
        }
        
        /// <summary>Команда "Обновление из URL".</summary>
        public ICommand UpdateFromUrlCommand
        {
            // Enabled only while UpdateUrl is an absolute, well-formed URI.
            get { return _updateFromUrlCommand ?? (_updateFromUrlCommand = new RelayCommand(UpdateFromUrlCommandExecute, () => CanUrlUpdate )); }
        }

        /// <summary>Команда "Установить URL по-умолчанию".</summary>
        public ICommand SetDeafultUrlCommand
        {
            // Has no predicate. Its handler dereferences Settings, and a null Settings throws
            // there, where the exception is logged and shown.
            get { return _setDeafultUrlCommand ?? (_setDeafultUrlCommand = new RelayCommand(SetDeafultUrlCommandCommandExecute)); }
        }

        #endregion

        #region Методы.

        /// <summary>
        /// Очистка каталога обновления.
        /// </summary>
        public static void ClearUpdateDirectory()
        {
            // Leaves the Temp folder next to the assembly existing and empty. Existing contents
            // are deleted and the folder itself is kept, or the folder is created when it is
            // missing. Any error is only logged, so callers go on even if old files remain.
            try
            {
                var updateDir = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "", "Temp");
                if (Directory.Exists(updateDir))
                {
                    DirectoryInfo di = new DirectoryInfo(updateDir);

                    // Files are removed first, then subfolders recursively. A read-only or locked
                    // file throws and stops the loop at that point.
                    foreach (var file in di.GetFiles())
                    {
                        file.Delete();
                    }
                    foreach (var dir in di.GetDirectories())
                    {
                        dir.Delete(true);
                    }
                }
                else
                {
                    Directory.CreateDirectory(updateDir);
                }
            }
            catch (Exception e)
            {
                Logger.Log.Error(@"При очистке каталога обновлений произошла ошибка", e);
            }
        }
        
        /// <summary>
        /// Автоматическое обновление в фоне.
        /// </summary>
        public static async void AutoUpdateSoftware()
        {
            // Runs as async void, so every failure has to be handled inside this method. The catch
            // at the end logs it and shows a message box.
            try
            {
                var executeLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
                var fileName = Path.Combine(executeLocation, "ConfigUpdateProg.xml");
                // Only the saved settings file is consulted, not the window's in-memory settings.
                // Without the file, the check is only logged.
                if (File.Exists(fileName))
                {
                    UpdateSettings settings;

                    //Чтение файла настроек.
                    using (var stream = new FileStream(fileName, FileMode.Open))
                    {
                        var xs = new XmlSerializer(typeof(UpdateSettings));
                        settings = (UpdateSettings)xs.Deserialize(stream);
                    }

                    // Guards against a null result from deserialization. The throw ends in the
                    // outer catch, which shows the message to the user.
                    if (settings == null)
                    {
                        throw new ApplicationException("Не удалось прочитать файл конфигурации обновлений.");
                    }

                    // Nothing is checked unless the saved settings enable automatic updates.
                    if (settings.IsAutoUpdate)
                    {
                        var remoteDir = new Uri(settings.UpdateUrl.TrimEnd('/') + "/");
                        System.Net.IWebProxy proxyFromApp = null;
                        var updateUri = new Uri(remoteDir, @"ConfigUpdateProgRem.xml");
                        Exception ex = null;
                        bool isNet;
                        // Any exception from the reachability check counts as no network. It is
                        // kept so that its message and the exception itself can go into the error
                        // thrown below.
                        try
                        {
                             //Проверка доступности ресурса обновления.
                            InternetAccessChecker.CheckInternet(out proxyFromApp, out isNet, updateUri.AbsoluteUri);
                        }
                        catch (Exception ex2)
                        {
                            isNet = false;
                            ex = ex2;
                        }

                        if (isNet == false)
                        {
                            // With no network, the null-conditional call lets the message be built
                            // even when no exception was captured.
                            throw new ApplicationException("Сервер обновлений не доступен." + ex?.Message, ex);
                        }

                        //Создание клиента, подключение прокси-сервера из настроек приложения и загрузка данных.
                        var client = new HttpClientDownloader { Proxy = proxyFromApp };
                        // Downloads the remote descriptor, which has the same XML shape as the
                        // local settings file, from the resolved URI.
                        var configDownloadTask = client.DownloadDataAsync(updateUri);

                        //Рабочий поток.
                        var configClean = await configDownloadTask;
                        // The downloaded bytes are deserialized with the same UpdateSettings
                        // serializer used for the local file.
                        var ms = new MemoryStream(configClean);
                        UpdateSettings serverSetting;
                        using (ms)  
                        {
                            var xs = new XmlSerializer(typeof(UpdateSettings));
                            serverSetting = (UpdateSettings)xs.Deserialize(ms);
                        }

                        //Если данные из файла прочитаны корректно.
                        if (serverSetting != null)
                        {
                            //Получение значения версии приложения.
                            var ver = Assembly.GetExecutingAssembly().GetName().Version;

                            //Получение значения версии приложения из удаленного файла.
                            var serverVer = serverSetting.Version.Split('.');

                            // The server version must have exactly four dot-separated parts. A
                            // part that does not parse stays 0, because TryParse sets its out
                            // value to 0 on failure, so "2.1.x.5" becomes 2.1.0.5. A negative part
                            // makes the Version constructor throw.
                            int maj = 0, min = 0, bui = 0, rev = 0;
                            if (serverVer.Length == 4)
                            {
                                int.TryParse(serverVer[0], out maj);
                                int.TryParse(serverVer[1], out min);
                                int.TryParse(serverVer[2], out bui);
                                int.TryParse(serverVer[3], out rev);
                            }
                            else
                            {
                                throw new ApplicationException(string.Format("Номер версии в файле конфигурации на сервере указан с ошибкой. Получена строка: {0}", serverSetting.Version));
                            }

                            Version serverVersion = new Version(maj, min, bui, rev);

                            if (ver >= serverVersion)
                            {
                                Logger.Log.Info("Программа не требует обновлений");
                            }
                            else
                            {
                                // The first prompt asks whether to download. Answering No ends the
                                // method without a message.
                                if (MessageBox.Show("Обнаружена новая версия программы, загрузить сейчас?", "Обновление", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                                {
                                    //Загрузка нового архива обновленний.
                                    updateUri = new Uri(remoteDir, serverSetting.UpdateDirectory);
                                    
                                    // The archive location comes from the server descriptor's
                                    // UpdateDirectory, resolved against remoteDir. An absolute URL
                                    // there replaces the base entirely.
                                    var fileDownloadTask = client.DownloadDataAsync(updateUri);

                                    //Рабочий поток.
                                    var fileClean = await fileDownloadTask;

                                    // WriteAllBytes requires the Temp folder to exist. It replaces
                                    // any earlier Update.zip.
                                    var updateFilename = Path.Combine(executeLocation, "Temp", "Update.zip");
                                    
                                    //Сохранение файла обновления.
                                    System.IO.File.WriteAllBytes(updateFilename, fileClean);

                                    // Распаковка обновления.
                                    bool unpackSuccessful = await Task<bool>.Factory.StartNew(() =>
                                    {
                                        try
                                        {
                                            // Extraction runs on a pool thread so the UI thread is
                                            // free while it works. Any error is logged and
                                            // reported as false, and then Setup is never started.
                                            new ZipFile(updateFilename).ExtractAll(Path.Combine(executeLocation, "Temp"));

                                            return true;
                                        }
                                        catch (Exception exc)
                                        {
                                            Logger.Log.Error("При распаковке архива произошла ошибка", exc);
                                            return false;
                                        }
                                    });

                                    //Проверка успешной распаковки и запуск установки.
                                    if (unpackSuccessful)
                                    {
                                        // The second prompt asks whether to install. Answering No
                                        // leaves the extracted files in Temp.
                                        if (MessageBox.Show("Загружена новая версия программы, обновить сейчас?", "Обновление", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                                        {
                                            //Проверка на наличие выгруженных комплексов обработки.
                                            (ServiceLocator.Current.GetInstance<IMainViewModel>() as MainViewModel).CheckWorkPackage();
                                            // Setup.exe is expected at the root of the extracted
                                            // archive. Environment.Exit then ends the process at
                                            // once with code 0.
                                            Process.Start(Path.Combine(executeLocation, "Temp", "Setup.exe"));

                                            Environment.Exit(0);
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // A null server descriptor is turned into an error that the outer
                            // catch shows.
                            throw new ApplicationException("Не удалось прочитать файл конфигурации с сервера обновлений");
                        }
                    }
                }
                else
                {
                    // A missing settings file is normal before the first save or before the window
                    // first runs.
                    Logger.Log.Info("Не найден файл конфигурации обновлений.");
                }
            }
            catch (Exception ex)
            {
                // Because this runs without a window, any failure is shown in a message box as
                // well as logged.
                Logger.Log.Error("При попытке автообновления произошла ошибка", ex);
                MessageBox.Show("При попытке автообновления произошла ошибка:\n" + ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Метод выполнения команды "Выбор файла обновления".
        /// </summary>
        private void ChooseUpdateFileCommandExecute()
        {
            // Every failure, including a null Settings, is logged here and not shown to the user.
            try
            {
                // The filter restricts the dialog to zip files, which the archive update extracts
                // with ZipFile.
                var fileDialog = new OpenFileDialog { Filter = @"Файл обновления|*.zip" };
                if (!string.IsNullOrWhiteSpace(Settings.UpdateDirectory))
                {
                    try
                    {
                        // The dialog opens in the folder of the previously chosen file. A path
                        // with invalid characters makes GetDirectoryName throw, and the dialog
                        // falls back to the settings file's folder.
                        fileDialog.InitialDirectory = Path.GetDirectoryName(Settings.UpdateDirectory);
                    }
                    catch (Exception)
                    {
                        fileDialog.InitialDirectory = Path.GetDirectoryName(_filePath);
                    }
                }

                // ShowDialog returns a nullable bool, so only an explicit true counts. Cancelling
                // keeps the previous path.
                if (fileDialog.ShowDialog() == true)
                {
                    // Stores the full path of the zip file, which CanDirectoryUpdate and
                    // UpdateFromArchiveCommandExecute read.
                    Settings.UpdateDirectory = fileDialog.FileName;
                }
                
                Logger.Log.Info("Выбор файла для обновления");
            }
            catch (Exception e)
            {
                Logger.Log.Error("При выборе файла для обновления произошла ошибка", e);
            }
        }

        /// <summary>
        /// Асинхронное сохранение настроек в файле.
        /// </summary>
        /// <returns>Задача сохранения.</returns>
        private async Task SaveSettings()
        {
            // Any failure is caught here, including one rethrown while awaiting the task, so
            // awaiting SaveSettings never throws to its caller.
            try
            {
                // Refuses to save without a path or settings. It returns before IsBusy is set, so
                // the busy flag is never left on.
                if (string.IsNullOrWhiteSpace(_filePath) || Settings == null)
                {
                    Logger.Log.Error("Не задан путь к конфигурации или не заданы настройки");
                    MessageBox.Show("Не задан путь к конфигурации или не заданы настройки", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Keeps the busy state on for the duration of the background write.
                IsBusy = true;
                
                // File.CreateText truncates or creates the file, so the XML written here replaces
                // the old content completely. An IOException is only logged, and the caller still
                // goes on to SaveAction.
                var task = Task.Factory.StartNew(() =>
                {
                    try
                    {
                        using (TextWriter tw = File.CreateText(_filePath))
                        {
                            var xs = new XmlSerializer(typeof(UpdateSettings));
                            xs.Serialize(tw, Settings);
                        }
                    }
                    catch (IOException ioException)
                    {
                        Logger.Log.Error(@"При сохранении конфигурации обновления произошла ошибка файловой системы.", ioException);
                    }
                });
                await task;
                // Reset after the await, so the flag returns to false once the write has finished
                // or failed with an IOException.
                IsBusy = false;
                
            }
            catch (Exception exception)
            {
                // Reached when a non-IO error escapes the task, such as a serializer failure, and
                // is rethrown at the await.
                IsBusy = false;
                string message = "При сохранении конфигурации обновления произошла ошибка";
                Logger.Log.Error(message, exception);
                MessageBox.Show(message + ":\n" + exception.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Обработчик события изменения свойств настроек.
        /// </summary>
        /// <param name="sender">Отправитель события.</param>
        /// <param name="e">Событие.</param>
        private void Settings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The sender and arguments are ignored. Any settings change, or a direct call with
            // nulls, re-raises all three properties.
            RaisePropertyChanged(() => CanSave);
            RaisePropertyChanged(() => CanUrlUpdate);
            RaisePropertyChanged(() => CanDirectoryUpdate);
        }

        /// <summary>
        /// Метод выполнения команды "Сохранить".
        /// </summary>
        private async void SaveEditableCommandExecute()
        {
            // Awaited so that SaveAction runs only after the file write has finished. SaveSettings
            // swallows its own errors, so SaveAction also runs after a failed or refused save.
            await SaveSettings();

            SaveAction?.Invoke();

            Logger.Log.Info("Сохранение настроек обновления.");
        }

        /// <summary>
        /// Метод выполнения команды "Отменить".
        /// </summary>
        private void СancelEditableCommandExecute()
        {
            // Nothing is reverted or written here. Edits already made to Settings stay in memory,
            // and the file keeps its last saved content.
            CancelAction?.Invoke();

            Logger.Log.Info("Отмена изменений настроек обновления.");
        }

        /// <summary>
        /// Метод выполнения команды "Обновление из файла".
        /// </summary>
        private async void UpdateFromArchiveCommandExecute()
        {
            // Runs as async void, so the catch below is the only place its errors are handled.
            try
            {
                IsBusy = true;
                BusyHeader = "Распаковка архива обновлений";

                string executeLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";

                // Temp is emptied or created before extraction, so it holds only the files of this
                // archive.
                await Task.Factory.StartNew(ClearUpdateDirectory);

                bool unpackSuccessful = await System.Threading.Tasks.Task<bool>.Factory.StartNew(() =>
                {
                    try
                    {
                        // Extracts the zip chosen by the user, read from UpdateDirectory, into
                        // Temp. A failure is logged and turned into false.
                        new ZipFile(Settings.UpdateDirectory).ExtractAll(Path.Combine(executeLocation, "Temp"));

                        return true;
                    }
                    catch (Exception ex)
                    {
                        Logger.Log.Error("При распаковке архива произошла ошибка", ex);

                        return false;
                    }
                });

                // On a failed extraction nothing more is shown. The busy state is cleared below.
                if (unpackSuccessful)
                {
                    if (MessageBox.Show("Загружена новая версия программы, обновить сейчас?", "Обновление", MessageBoxButton.YesNo, MessageBoxImage.Asterisk) == MessageBoxResult.Yes)
                    {
                        //Проверка на наличие выгруженных комплексов обработки.
                        (ServiceLocator.Current.GetInstance<IMainViewModel>() as MainViewModel).CheckWorkPackage();
                        // Same hand-off as the URL path: start Temp\Setup.exe from the archive,
                        // then exit at once.
                        Process.Start(Path.Combine(executeLocation, "Temp", "Setup.exe"));

                        Environment.Exit(0);
                    }
                }
                
                // Reached when extraction failed or the user declined to install now.
                BusyHeader = "";
                IsBusy = false;
            }
            catch (Exception ex)
            {
                BusyHeader = "";
                IsBusy = false;
                Logger.Log.Error("При попытке обновления из архива произошла ошибка", ex);
                MessageBox.Show("При попытке обновления из архива произошла ошибка:\n" + ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Метод выполнения команды "Обновление из URL".
        /// </summary>
        private async void UpdateFromUrlCommandExecute()
        {
            // Busy flags are reset in several branches and again in finally, so every exit path,
            // including the early return, leaves IsBusy false.
            try
            {
                IsBusy = true;
                BusyHeader = "Проверка сети";

                // The install folder holds Temp and the settings file used below.
                string executeLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";

                //Проверка наличия в папке программы файла конфига обновления.
                if (File.Exists(Path.Combine(executeLocation, "ConfigUpdateProg.xml")) || Settings != null)
                {
                    //Использование файла конфигурации с установленным местоположением архива обновлений, для директории обновлений при использовании прокси-сервера.
                    UpdateSettings settings = Settings;
                    // The condition above passes when Settings exists even without a saved file.
                    // This guard throws when only the file exists and Settings is null. The
                    // current in-memory settings are used, including URL edits not yet saved.
                    if (settings == null)
                    {
                        throw new ApplicationException("Не удалось прочитать файл конфигурации обновлений.");
                    }

                    System.Net.IWebProxy proxyFromApp = null;
                    // Same slash handling as in AutoUpdateSoftware, so the descriptor resolves
                    // inside the given folder. A blank URL throws here.
                    var remoteDir = new Uri(settings.UpdateUrl.TrimEnd('/') + "/");
                    var updateUri = new Uri(remoteDir, @"ConfigUpdateProgRem.xml");
                    Exception ex = null;
                    bool isNet;
                    try
                    {
                        InternetAccessChecker.CheckInternet(out proxyFromApp, out isNet, updateUri.AbsoluteUri);
                    }
                    catch (Exception exception)
                    {
                        // A failed check counts as no network. The exception is kept for the error
                        // thrown below.
                        isNet = false;
                        IsBusy = false;
                        BusyHeader = "";
                        ex = exception;
                    }

                    if (isNet == false)
                    {
                        // A trailing space separates the fixed text from the captured message,
                        // which may be absent.
                        throw new ApplicationException("Сервер обновлений не доступен. " + ex?.Message, ex);
                    }

                    //Проверка версии на сетевом ресурсе обновлений.
                    BusyHeader = "Проверка версии";

                    // WebClient uses the proxy reported by the network check, so both downloads go
                    // through the same proxy.
                    var client = new System.Net.WebClient { Proxy = proxyFromApp };

                    var configDownloadTask = client.DownloadDataTaskAsync(updateUri);

                    //Рабочий поток.
                    var configClean = await configDownloadTask;

                    // The descriptor is read with the same UpdateSettings serializer as the local
                    // file.
                    UpdateSettings serverSetting;
                    using (var ms = new MemoryStream(configClean))
                    {
                        var xs = new XmlSerializer(typeof(UpdateSettings));
                        serverSetting = (UpdateSettings)xs.Deserialize(ms);
                    }

                    if (serverSetting != null)
                    {
                        var ver = Assembly.GetExecutingAssembly().GetName().Version;

                        var serverVer = serverSetting.Version.Split('.');

                        // Same parsing rule as the automatic path: exactly four parts, and
                        // unparsable parts become 0.
                        int maj = 0, min = 0, bui = 0, rev = 0;
                        if (serverVer.Length == 4)
                        {
                            int.TryParse(serverVer[0], out maj);
                            int.TryParse(serverVer[1], out min);
                            int.TryParse(serverVer[2], out bui);
                            int.TryParse(serverVer[3], out rev);
                        }
                        else
                        {
                            throw new ApplicationException(string.Format("Номер версии в файле конфигурации на сервере указан с ошибкой. Получена строка: {0}", serverSetting.Version));
                        }

                        Version serverVersion = new Version(maj, min, bui, rev);

                        // Numeric comparison by parts. When no update is needed, the busy state is
                        // cleared before the message box so the window is usable behind it.
                        if (ver >= serverVersion)
                        {
                            Logger.Log.Info("Программа не требует обновлений ");

                            IsBusy = false;
                            BusyHeader = "";

                            MessageBox.Show("Программа не требует обновлений", "Обновление", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                        else
                        {
                            // Declining returns early. Finally resets the flags again anyway.
                            if (MessageBox.Show("Обнаружена новая версия программы, загрузить сейчас?", "Обновление", MessageBoxButton.YesNo, MessageBoxImage.Asterisk) != MessageBoxResult.Yes)
                            {
                                BusyHeader = "";
                                IsBusy = false;
                                return;
                            }
                            BusyHeader = "Скачивание дистрибутива";
                            //Загрузка обновления.
                            updateUri = new Uri(remoteDir, serverSetting.UpdateDirectory);

                            // The archive URI comes from the server descriptor's UpdateDirectory,
                            // resolved against the same base folder.
                            var fileDownloadTask = client.DownloadDataTaskAsync(updateUri);

                            //Рабочий поток.
                            var fileClean = await fileDownloadTask;

                            // Runs synchronously on the calling thread after the download. It
                            // makes sure Temp exists and is empty before Update.zip is written and
                            // extracted into it.
                            ClearUpdateDirectory();
                            var updateFilename = Path.Combine(executeLocation, "Temp", "Update.zip");

                            File.WriteAllBytes(updateFilename, fileClean);

                            // Распаковка обновления.
                            BusyHeader = "Распаковка обновлений";
                            // Extraction runs on a pool thread. A failure is logged and becomes
                            // false.
                            bool unpackSuccessful = await System.Threading.Tasks.Task<bool>.Factory.StartNew(() =>
                            {
                                try
                                {
                                    new ZipFile(updateFilename).ExtractAll(Path.Combine(executeLocation, "Temp"));

                                    return true;
                                }
                                catch (Exception exc)
                                {
                                    Logger.Log.Error("При распаковке архива произошла ошибка", exc);

                                    return false;
                                }
                            });

                            // After a failed extraction nothing is shown, and finally clears the
                            // busy state.
                            if (unpackSuccessful)
                            {
                                if (MessageBox.Show("Загружена новая версия программы, обновить сейчас?", "Обновление", MessageBoxButton.YesNo, MessageBoxImage.Asterisk) == MessageBoxResult.Yes)
                                {
                                    //Проверка на наличие выгруженных комплексов обработки.
                                    (ServiceLocator.Current.GetInstance<IMainViewModel>() as MainViewModel).CheckWorkPackage();
                                    // Setup.exe must be at the root of the archive. The process
                                    // then ends immediately.
                                    Process.Start(Path.Combine(executeLocation, "Temp", "Setup.exe"));

                                    Environment.Exit(0);
                                }
                            }
                        }
                    }
                    else
                    {
                        // A null server descriptor becomes an error shown by the catch below.
                        throw new ApplicationException("Не удалось прочитать файл конфигурации с сервера обновлений");
                    }
                }
                else
                {
                    // Neither the file nor the settings object is available. The exception is
                    // thrown so the catch shows its message.
                    IsBusy = false;
                    BusyHeader = "";
                    throw new System.IO.FileNotFoundException("Не найден файл конфигурации обновлений.");
                }
            }
            catch (Exception ex)
            {
                // Every error on the URL path ends here and is both logged and shown.
                IsBusy = false;
                Logger.Log.Error("При попытке обновления произошла ошибка", ex);
                MessageBox.Show("При попытке обновления произошла ошибка:\n" + ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs after every exit, including the early return when the user declined.
                IsBusy = false;
                BusyHeader = "";
            }
        }

        /// <summary>
        /// Метод выполнения команды "Установить URL по-умолчанию".
        /// </summary>
        private void SetDeafultUrlCommandCommandExecute()
        {
            try
            {
                // Replaces the URL with the app settings value, and the settings object's change
                // handling then refreshes the Can* properties. An absent key gives null, which
                // disables the URL command and, without a file path, Save. A null Settings throws
                // here, and the error is logged and shown.
                Settings.UpdateUrl = System.Configuration.ConfigurationManager.AppSettings["updateAppUrl"];
            }
            catch (Exception exception)
            {
                Logger.Log.Error("При чтении конфигурации обновления произошла ошибка получения ссылки на ресурс для обновления.", exception);
                MessageBox.Show("При чтении конфигурации обновления произошла ошибка получения ссылки на ресурс для обновления.", @"Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        #endregion

        /// <summary>
        /// Сохранение конфигурации обновл. 
        /// </summary>
        private void SaveConfig()
        {
            // Writes the same XML as SaveSettings, but synchronously on the calling thread.
            // File.CreateText overwrites the file, and only IOException is caught, so serializer
            // errors propagate to the caller.
            try
            {
                //Сохранение файла настроек.
                using (TextWriter tw = File.CreateText(_filePath))
                {
                    var xs = new XmlSerializer(typeof(UpdateSettings));
                    xs.Serialize(tw, Settings);
                }
            }
            catch (IOException ioException)
            {
                Logger.Log.Error(@"При сохранении конфигурации обновления произошла ошибка файловой системы.", ioException);
            }
        }
    }
}
