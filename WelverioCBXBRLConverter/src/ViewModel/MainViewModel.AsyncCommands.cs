/*
 * Runs three long operations of the main view model while keeping the window responsive: building
 * the reporting package archive, exporting chosen taxonomy reports to Excel, and checking
 * formulas. Each sets the busy flags the view binds to and awaits the heavy work. After the await,
 * each clears those flags and reports the outcome in a message box. Package creation saves the
 * XBRL instance, serializes a service file into the package folder and zips both with the files
 * listed in Package.Files. The Excel export passes through a settings dialog, a check of the
 * selected reports, and an optional mode dialog before the cancellable export. The formula check
 * is framed by AsyncOperationInit and AsyncOperationFinish and then refreshes the validation logs.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interactivity;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Threading;
using Diwen.Xbrl;
using TaxonomyReaderApp;
using Welverio.CB.XBRL_Converter.View;
using Welverio.CB.XBRL_Converter.Xbrl_Handle;
using Welverio.CB.XBRL_Converter.Log;
using Welverio.CB.XBRL_Converter.Model;
using CommonInfrastructure;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using System.Windows.Controls.Primitives;
using Welverio.CB.XBRL_Converter.Export;
using TreeViewItem = TaxonomyReaderApp.TreeViewItem;

namespace Welverio.CB.XBRL_Converter.ViewModel
{
    /// <summary>
    /// This class contains properties that the main View can data bind to.
    /// </summary>
    public sealed partial class MainViewModel : ViewModelBase, IMainViewModel
    {
        #region Создание пакета отчетности

        /// <summary>
        /// Builds the package in Package.PathForPackage and reports the outcome. It is async void,
        /// so this try/catch is the only place its errors are handled. The work runs on a pool
        /// thread, and msg is assigned there and read after the await to choose between the success
        /// box and the error box.
        /// </summary>
        private async void PackageExecute()
        {
            try
            {
                IsBusy = true;
                BusyContent = "Идет создание пакета отчетности...";
                // An empty msg means success, and the worker fills it only when a listed file is
                // missing.
                var msg = "";
                await System.Threading.Tasks.Task.Factory.StartNew(delegate
                {

                    if (GridTreeView != null && Builder != null)
                    {
                        // SaveInstance runs first, before any name is built or any file is zipped,
                        // because the archive later takes the instance from the package folder
                        // under instanceName.
                        var instanceCreator = new InstanceCreator(GridTreeView, Builder.Facts, Builder.FactValueObjects, Builder.Taxonomy, Builder);
                        instanceCreator.SaveInstance(Package, false);

                        // All three names share the OGRN, the entry-point schema name and the
                        // period end date. For example, OGRN 1234567890123, schema ep_nso.xsd and
                        // end date 31 Dec 2019 give Service_1234567890123_ep_nso_20191231.xml.
                        // Replace drops every ".xsd" in the name, not only the extension.
                        var serviceName = "Service_" + Package.OgrnValue + "_" + Path.GetFileName(Package.EntryPoint.PathToXsd).Replace(".xsd", "") + "_" + Package.CurrentContextPeriod.EndDate.ToString("yyyyMMdd") + ".xml";
                        var instanceName = "XBRL_" + Package.OgrnValue + "_" + Path.GetFileName(Package.EntryPoint.PathToXsd).Replace(".xsd", "") + "_" + Package.CurrentContextPeriod.EndDate.ToString("yyyyMMdd") + ".xml";

                        // ReportDate uses the dashed yyyy-MM-dd form, unlike the compact yyyyMMdd
                        // date in the file names.
                        var serviceInfo = new ServiceInfo() { Name = "Служебный файл пакета отчетности", Type_Message = "XBRL", ReportDate = Package.CurrentContextPeriod.EndDate.ToString("yyyy-MM-dd") };

                        // SavePackage runs before Package.Files is read, so the service file lists
                        // the files as they stand after this save.
                        SavePackage();

                        // ToList makes a separate list, so adding the instance entry below leaves
                        // Package.Files unchanged. The entry is added only when no listed file has
                        // exactly that name, compared ordinally and case-sensitively.
                        serviceInfo.Files = Package.Files.ToList();

                        if (serviceInfo.Files.FirstOrDefault(f => f.Name == instanceName) == null)
                        {
                            serviceInfo.Files.Add(new FileItem() { Name = instanceName, Description = "XBRL файл пакета отчётности" });
                        }


                        // File.CreateText overwrites an earlier service file of the same name. The
                        // using block closes the writer so the serialized XML is complete on disk
                        // before the archive takes the file.
                        using (TextWriter writer = File.CreateText(Path.Combine(Package.PathForPackage, serviceName)))
                        {
                            new XmlSerializer(typeof(ServiceInfo)).Serialize(writer, serviceInfo);
                        }

                        var packageArchiveName = "Arch_" + Package.OgrnValue + "_" + Path.GetFileName(Package.EntryPoint.PathToXsd).Replace(".xsd", "") + "_" + Package.CurrentContextPeriod.EndDate.ToString("yyyyMMdd") + ".zip";

                        // An archive left by an earlier run is deleted, so the new archive starts
                        // empty instead of building on old entries.
                        if (File.Exists(Path.Combine(Package.PathForPackage, packageArchiveName)))
                        {
                            File.Delete(Path.Combine(Package.PathForPackage, packageArchiveName));
                        }

                        // Entry names are encoded in code page 866 (DOS Cyrillic), and the empty
                        // directory argument of each AddFile puts every entry at the archive root.
                        // The service file is added first.
                        var zip = new Ionic.Zip.ZipFile(Path.Combine(Package.PathForPackage, packageArchiveName), Encoding.GetEncoding("cp866"));
                        zip.AddFile(Path.Combine(Package.PathForPackage, serviceName), "");
                        foreach (var file in Package.Files)
                        {
                            var fullFileName = Path.Combine(Package.PathForPackage, file.Name);
                            if (!File.Exists(fullFileName))
                            {
                                // Only the first missing file is named; the files after it are not
                                // checked.
                                msg = "Не найден файл " + fullFileName + ". Пакет не может быть сформирован.";
                                break;
                            }
                            zip.AddFile(Path.Combine(Package.PathForPackage, file.Name), "");
                        }

                        // The instance file and Save are reached only when every listed file was
                        // found; after a missing file the loop stops, the archive is never saved,
                        // and msg carries the reason shown to the user. An instance listed among
                        // the package files is in the archive already.
                        if (msg == "")
                        {
                            if (!zip.ContainsEntry(instanceName))
                            {
                                zip.AddFile(Path.Combine(Package.PathForPackage, instanceName), "");
                            }
                            // Save writes the archive file, so no archive exists in the folder
                            // until this call succeeds.
                            zip.Save();
                        }
                    }

                });
                // Any exception in the worker surfaces at the await and lands in the catch, which
                // clears the busy flag, logs and tells the user the reason.
                IsBusy = false;
                // Back on the calling thread after the await, msg holds what the worker set.
                if (msg == "")
                {
                    // The active window, found through IsActive, owns the box so it stays above
                    // the application; SingleOrDefault gives null when no window is active.
                    MessageBox.Show(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive),
                                        "Пакет отчетности сформирован.",
                                        "Формирование пакета",
                                        MessageBoxButton.OK,
                                        MessageBoxImage.Asterisk);
                }
                else
                {
                    MessageBox.Show(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive),
                                        "Причина :\r\n" + msg,
                                        "Ошибка!",
                                        MessageBoxButton.OK,
                                        MessageBoxImage.Error);
                }
            }
            catch (Exception e)
            {
                IsBusy = false;
                // Unlike the missing-file path, this path shows the exception's own message and
                // writes the full exception to the log.
                Logger.Log.Error("Ошибка во время создания пакета отчетности.", e);
                MessageBox.Show(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive),
                                    "Причина :\r\n" + e.Message,
                                    "Ошибка!",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Error);
            }
        }
        #endregion

        #region Экспорт в Excel

        /// <summary>
        /// Runs the export in sequence: a settings dialog, a check of the selected reports, an
        /// optional mode dialog, then the cancellable export and a result box. Any dialog can end
        /// the method with a return, and the finally block still resets the flags and disposes the
        /// token source on each of those exits.
        /// </summary>
        private async void ExportToExcelExecute()
        {
            try
            {
                IsBusy = true;
                BusyContent = "Подготовка данных для выгрузки в Excel...";

                var factValuesReports = Builder.GetFactValuesReportsForExport();
                // This is the number of characters handed to the settings view model: the
                // path-length limit minus the longest role name and the fixed part of an exported
                // file name. For example, a limit of 248, roles up to 100 characters and a fixed
                // part of 40 leave 108.
                int availableNameLength = Helpers.DirectoryOperations.MAX_LENGTH_PATH_STRING_TO_DIRECTORY - (ExportToExcelController.GetExportRoleNameMaxLength() + ExportToExcelController.FIXED_LENGTH_OF_PART_EXPORTED_FILE_NAME);

                TaxonomyExportToExcelControlViewModel taxonomyExportToExcelControlViewModel =
                    new TaxonomyExportToExcelControlViewModel(Builder.TreeViewItems, factValuesReports, availableNameLength);

                WindowWithButtonHelp ow =
                    new WindowWithButtonHelp
                    {
                        ShowInTaskbar = true,
                        Topmost = false,
                        WindowState = WindowState.Normal,
                        MaxWidth = 700,
                        MinWidth = 700,
                        MinHeight = 445,
                        MaxHeight = 445,
                        WindowStartupLocation = WindowStartupLocation.CenterScreen,
                        Content = new TaxonomyExportToExcelControl(taxonomyExportToExcelControlViewModel),
                        Title = "Выгрузка в Excel",
                        SizeToContent = SizeToContent.Height
                    };

                ((UserControl)(ow.Content)).HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
                ((UserControl)(ow.Content)).VerticalAlignment = System.Windows.VerticalAlignment.Stretch;

                // The help button only shows a hint box and does not close the dialog.
                ow.HelpAction = () =>
                    {
                        MessageBox.Show(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive),
                            "Форма предназначена для настройки выполнения выгрузки в MS Excel. " +
                            "Выполните установку настроек выгрузки и нажните кнопку «Начать».",
                            "Подсказка",
                            MessageBoxButton.OK,
                            MessageBoxImage.Asterisk);
                    };

                // The settings view model closes its own window through these callbacks, and the
                // DialogResult they set is what ShowDialog returns below.
                taxonomyExportToExcelControlViewModel.RejectAction =
                    () =>
                    {
                        ow.DialogResult = false;
                        ow.Close();
                    };
                taxonomyExportToExcelControlViewModel.SuccessAction =
                    () =>
                    {
                        ow.DialogResult = true;
                        ow.Close();
                    };

                ow.Owner = Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive);

                // The busy flags are cleared before the modal dialog so the busy display does not
                // cover the application while settings are chosen.
                IsBusy = false;
                BusyContent = "";

                bool? dlgRes_OW = ow.ShowDialog();
                // A false result covers both the reject action and closing the window without a
                // choice, because ShowDialog returns false when DialogResult was never set.
                if (dlgRes_OW == false)
                {
                    return;
                }

                IsExportGoing = true;

                IsBusy = true;
                // A new token source is made for each run. The same token goes to both the check
                // and the export, so one cancellation reaches whichever of them is running.
                TokenSourceForExportToExcel = new CancellationTokenSource();
                BusyContent = "Выполнение выгрузки в Excel";

                // Only roles with a definition go to the check, while the export below calls
                // GetRolesForExport again and receives the full list.
                List<TreeViewItem> tempRolesForExport = taxonomyExportToExcelControlViewModel.GetRolesForExport();
                bool defaultMode = taxonomyExportToExcelControlViewModel.UseFormat;
                var selectedListForExport = tempRolesForExport
                                            .Where(ei => ei.MyDefinition != null)
                                            .ToList();

                List<TreeViewItem> listExceededLeaves = new List<TreeViewItem>();
                List<TreeViewItem> listZerosTypedDomains = new List<TreeViewItem>();

                // Default stays in force when no report exceeds the limit or when the mode dialog
                // gives no choice.
                ExportToExcelMode exportMode = ExportToExcelMode.Default;

                // The selected reports are split into those whose dimension count exceeds the set
                // limit and those whose typed domains have no members; both lists are filled by the
                // check and later passed to the export.
                if (selectedListForExport != null && selectedListForExport.Count > 0)
                {
                    //Для выбранных отчетов ищем элементы,
                    //имеющие меру и разрезы и проверяем сколько таких разрезов.
                    //Если разрезов много,
                    //то записываем путь до этого отчета в отдельный список для вывода
                    //окна с информацией о возникновении такой проблемы.
                    await ExportCheckBranchesForExceedingMaxCountOfLeaves(
                        selectedListForExport, 
                        listExceededLeaves, 
                        listZerosTypedDomains,
                        TokenSourceForExportToExcel.Token
                        );
                }

                // The mode dialog appears only when the check listed at least one report over the
                // limit; empty typed domains alone do not bring it up.
                if (listExceededLeaves != null && listExceededLeaves.Count > 0)
                {
                    // The flags are dropped so the mode dialog can be used, and they are set again
                    // just before the export starts.
                    IsExportGoing = false;
                    IsBusy = false;
                    BusyContent = "";

                    CheckModeExportToExcelControlViewModel checkModeExportToExcelControlViewModel =
                        new CheckModeExportToExcelControlViewModel()
                        {
                            Message = "В перечне выгружаемых отчетов присутствуют отчеты, количество разрезов " +
                            "которых превышает установленное значение. Выберите необходимый режим выгрузки или нажмите " +
                            "'Отмена' для прекращения."
                        };

                    WindowWithButtonHelp checkOW =
                        new WindowWithButtonHelp
                        {
                            ShowInTaskbar = true,
                            Topmost = false,
                            WindowState = WindowState.Normal,
                            MaxWidth = 600,
                            MinWidth = 600,
                            MinHeight = 180,
                            MaxHeight = 180,
                            WindowStartupLocation = WindowStartupLocation.CenterScreen,
                            Content = new CheckModeExportToExcelControl(checkModeExportToExcelControlViewModel),
                            Title = "Информация",
                            SizeToContent = SizeToContent.Height
                        };

                    ((UserControl)(checkOW.Content)).HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
                    ((UserControl)(checkOW.Content)).VerticalAlignment = System.Windows.VerticalAlignment.Stretch;

                    checkOW.HelpAction = () =>
                        {
                            MessageBox.Show(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive),
                                "Форма предназначена для уточнения настроек выгрузки в MS Excel. " +
                                "Выберите необходимый режим выгрузки или нажмите 'Отмена' для прекращения.",
                                "Подсказка",
                                MessageBoxButton.OK,
                                MessageBoxImage.Asterisk);
                        };

                    // Both export choices close the dialog with true, so which one was picked is
                    // read from the view model's ExportMode, not from the dialog result.
                    checkModeExportToExcelControlViewModel.FullModeExportAction =
                        () =>
                        {
                            checkOW.DialogResult = true;
                            checkOW.Close();
                        };
                    checkModeExportToExcelControlViewModel.SpecificModeExportAction =
                        () =>
                        {
                            checkOW.DialogResult = true;
                            checkOW.Close();
                        };
                    checkModeExportToExcelControlViewModel.CancelAction =
                        () =>
                        {
                            checkOW.DialogResult = false;
                            checkOW.Close();
                        };

                    bool? dlgRes_CheckOW = checkOW.ShowDialog();
                    // A cancelled or closed mode dialog ends the method, and the finally block
                    // still resets the flags.
                    if (dlgRes_CheckOW == true)
                    {
                        exportMode = checkModeExportToExcelControlViewModel.ExportMode;
                    }
                    else if (dlgRes_CheckOW == false)
                    {
                        return;
                    }
                }

                IsExportGoing = true;
                IsBusy = true;
                BusyContent = "Выполнение выгрузки в Excel";

                // The export receives the folder, the full role list, both lists from the check,
                // the chosen mode and the UseFormat option, and its result decides which box is
                // shown.
                ExportProcessResult exportResult =
                    await ProcessExportToExcel(
                    taxonomyExportToExcelControlViewModel.ExportFolderPath,
                    taxonomyExportToExcelControlViewModel.GetRolesForExport(),
                    listExceededLeaves,
                    listZerosTypedDomains,
                    exportMode,
                    defaultMode,
                    TokenSourceForExportToExcel.Token);

                Logger.Log.Info(
                    String.Format(
                        "FINISHED await ProcessExportToExcel"
                        )
                    );

                if (exportResult != null)
                {
                    Logger.Log.Info(
                        String.Format(
                            "RESULT MESSAGE: {0}",
                            exportResult.Message
                            )
                        );

                    // Ok and Cancel are shown as information, and Error and NotInProgress as
                    // errors. Any other result value is only logged, with no box. These boxes have
                    // no owner window.
                    if (exportResult.Result == ExportProcessResultType.Ok ||
                        exportResult.Result == ExportProcessResultType.Cancel)
                    {
                        MessageBox.Show(
                             exportResult.Message,
                             "Информация",
                             MessageBoxButton.OK,
                             MessageBoxImage.Information
                             );
                    }
                    else if (exportResult.Result == ExportProcessResultType.Error ||
                        exportResult.Result == ExportProcessResultType.NotInProgress)
                    {
                        MessageBox.Show(
                             exportResult.Message,
                             "Ошибка",
                             MessageBoxButton.OK,
                             MessageBoxImage.Error
                             );
                    }

                    Logger.Log.Info(
                        String.Format(
                            "END IF"                            
                            )
                        );
                }

                taxonomyExportToExcelControlViewModel = null;

                listExceededLeaves = null;
                listZerosTypedDomains = null;
            }
            catch (Exception e)
            {
                // Only the message and source of the exception are logged. The user sees a fixed
                // text rather than the exception message.
                Logger.Log.Error(
                    String.Format(
                        "Ошибка в процессе выполнения выгрузки в Excel: {0} {1}",
                        e.Message,
                        e.Source)
                        );

                MessageBox.Show(
                    "В процессе выполнения выгрузки в Excel произошла ошибка.",
                    "Ошибка",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                    );
            }
            finally
            {
                Logger.Log.Info(
                    String.Format(
                        "FINALLY"
                        )
                    );

                // Runs on every exit, including the early returns after each dialog, so the busy
                // display and the export flag are reset.
                IsBusy = false;
                IsExportGoing = false;
                BusyContent = "";

                Logger.Log.Info(
                    String.Format(
                        "BEFORE TokenSourceForExportToExcel.Dispose"
                        )
                    );

                // The null check covers a run that returns before any token source was ever
                // created.
                if (TokenSourceForExportToExcel != null)
                {
                    TokenSourceForExportToExcel.Dispose();
                }

                Logger.Log.Info(
                    String.Format(
                        "AFTER TokenSourceForExportToExcel.Dispose"
                        )
                    );
            }
        }

        #endregion

        /// <summary>
        /// Runs the formula check on a pool thread and then reports one outcome: an internal error
        /// first, then a stop by the user, then the number of messages found. It is public and
        /// async void, so callers can neither await it nor catch its exceptions.
        /// </summary>
        public async void RunCheckFormulasAsync()
        {
            if (Package == null)
            {
                MessageBox.Show(MainWindow,
                                "Не найден пакет.",
                                "Ошибка!",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
                return;
            }

            // A package with no facts is not checked; the user is warned and nothing else changes.
            if (!Package.XBRLInstance.Facts.Any())
            {
                MessageBox.Show(MainWindow,
                                "Не заполнено ни одного значения показателя. Проверка формул не будет произведена.",
                                "Предупреждение",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);
                return;
            }

            // The validation reports through out parameters instead of throwing. The lambda writes
            // these locals on the worker, and they are read after the await.
            Exception internalException = null;
            int messagesCount = 0;

            // The title and the stop-confirmation question are passed in before the work starts.
            // AsyncOperationFinish is called after the work, and its result is read as whether the
            // user stopped the check.
            AsyncOperationInit("Проверка формул", "Вы действительно хотите прервать операцию проверки?");
            await System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                PerformFormulaValidation(out messagesCount, out internalException);
            });

            var isStoppedByUser = AsyncOperationFinish();

            // An internal error takes precedence over a stop. In both cases the validation log
            // views stay as they were.
            if (internalException != null)
            {
                MessageBox.Show(MainWindow,
                                internalException.Message,
                                "Ошибка!",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
                return;
            }

            if (isStoppedByUser)
            {
                MessageBox.Show(MainWindow,
                                "Проверка прервана пользователем.\r\nЖурналы ошибок не будут обновлены.",
                                "Операция прервана пользователем",
                                MessageBoxButton.OK,
                                MessageBoxImage.Asterisk);
                return;
            }

            // The check logs just saved replace what the log lists showed.
            ValidationLogControlVM.ClearAll();
            ShowLastAssertionsEvaluationLogCommandExecute();

            // messagesCount is the number PerformFormulaValidation reported. Any positive count
            // gets a warning that points to the logs, and zero gets a plain confirmation.
            if (0 < messagesCount)
            {
                MessageBox.Show(MainWindow,
                                "Проверка завершена. Обнаружены ошибки: " + messagesCount + "\r\n (см. журналы проверки)",
                                "Проверка данных",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);
            }
            else
            {
                MessageBox.Show(MainWindow,
                                "Проверка завершена. Ошибок не выявлено.",
                                "Проверка данных",
                                MessageBoxButton.OK,
                                MessageBoxImage.Asterisk);
            }
        }
    }
}
