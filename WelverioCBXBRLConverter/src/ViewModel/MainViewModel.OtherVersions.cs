// Copies of MainViewModel members that the first commit held twice, or that do the job of a
// member under another name. They come from other versions of the program and use classes that
// exist nowhere, so this file stays out of the build (the csproj removes it for good; README says
// why). Each block, and each using line below, is moved unchanged from the file named above it;
// the comment above a block names the copy that is built instead.

// From MainViewModel.TemplatesFilesAndOpening.cs
using Welverio.CB.XBRL_Converter.Utils;
using TaxonomySelector;
using Extended.Windows.Controls.MessageBox;
using Welverio.CB.XBRL_Converter.Infrastructure.Dialog;
// From MainViewModel.ValidationAndFilters.cs
using Welverio.CB.XBRLConverter;
using Welverio.CB.XBRLConverter.ViewModel;
using Welverio.WinForms;
using Welverio.CB.XBRL_Converter.Converter;
using WMM.ExcelReports;
// From MainViewModel.ExcelExportAndSettings.cs
using Welverio.CB.XBRL_Converter.BusinessRules;
using Welverio.CB.XBRL_Converter.Import;
using Welverio.CB.XBRL_Converter.Update;

namespace Welverio.CB.XBRL_Converter.ViewModel
{
    public sealed partial class MainViewModel
    {
        // From MainViewModel.TemplatesFilesAndOpening.cs: GetAsyncTreeViewElements(string, RadTreeListView, string, bool, bool): a tree loader of another product
        // (AsyncPackagesHelper, HypercubModel, DependedMetricModel, window, _objectForLock, SettingInfo.Maximized exist
        // nowhere). It never sets Builder or GridTreeView; the loader built is MainViewModel.Package.cs's.
        /// <summary>
        /// Loads the taxonomy tree on a worker thread. Because this method is async void, the
        /// caller does not wait for it, and any exception that escapes it can never be seen by the
        /// caller. The package's file list is copied before the background work starts, so changes
        /// made to Package.Files after this call have no effect on this load.
        /// </summary>
        private async void GetAsyncTreeViewElements(string path, RadTreeListView lTree, string outXBRLFileName = null, bool changesInTreeWereMadeOld = false, bool changesInPackageWereMadeOld = false)
        {
            try
            {
                string xsdFileName = Path.GetFileNameWithoutExtension(path);
                List<FileItem> filesFromPackage = Package.Files != null ? Package.Files.ToList() : null;
                var packagePath = Package.PathForPackage;
                try
                {

                    await Task.Factory.StartNew(() =>
                        {
                        
                        AsyncPackagesHelper asyncPackageHelper = new AsyncPackagesHelper();
                        // LstLogLoadCsv is a collection bound to the UI, so it is cleared on the
                        // UI thread. Any exception thrown while clearing is swallowed, so a null
                        // or busy log never prevents the tree from loading.
                        lTree.Dispatcher.Invoke((Action)delegate
                        {
                           
                            try
                            {
                                LstLogLoadCsv.Clear();
                            }
                            catch (Exception)
                            {
                            }
                        });

                        // ListFootNotes and Package.Taxonomy are properties, and properties cannot
                        // be passed by ref. They are therefore copied into locals and written back
                        // once FillFootNoteList returns. Writing them back replaces the stored
                        // values from this worker thread.
                        var listFootNotes = ListFootNotes;
                        var taxonomy = Package.Taxonomy;
                        asyncPackageHelper.FillFootNoteList(ref path, ref listFootNotes, ref xsdFileName, 
                            ref lTree, ref taxonomy, out string error, out List<LogLoadCsv> log, 
                            out string xsdFilePath, out Dictionary<HypercubModel, List<DependedMetricModel>> hypercubMetricsDict, outXBRLFileName, filesFromPackage, packagePath);
                        ListFootNotes = listFootNotes;
                        Package.Taxonomy = taxonomy;

                        // Log lines are added while holding _objectForLock, but on the worker
                        // thread, whereas the clear above runs on the dispatcher.
                        lock (_objectForLock)
                            {
                                if (LstLogLoadCsv == null)
                                {
                                    LstLogLoadCsv = new ObservableCollection<LogLoadCsv>();
                                }
                                if (log != null)
                                {
                                    foreach (var item in log)
                                    {
                                        LstLogLoadCsv.Add(item);
                                    }
                                }
                            }
                        // A template error is shown only for a normal open. When an XBRL file was
                        // passed in, that message is suppressed, and the flow goes on to the file
                        // check below.
                        if (!string.IsNullOrEmpty(error) && string.IsNullOrWhiteSpace(outXBRLFileName))
                        {
                            lTree.Dispatcher.Invoke((Action)delegate
                            {
                                MessageBox.Show("Ошибка шаблона:"+ error, "Ошибка шаблона", MessageBoxButton.OK, MessageBoxImage.Hand);
                            });

                        }
                        #region подгрузка файла xbrl в случае перехода по ссылке из браузера
                        if (!string.IsNullOrWhiteSpace(outXBRLFileName))
                        {
                                // The XBRL file is loaded on the UI thread, because TryLoadPackage
                                // works with the tree control. If the file is missing, the busy
                                // indicator is cleared and the user is told the page will close.
                                if (System.IO.File.Exists(outXBRLFileName))
                                {
                                    lTree.Dispatcher.Invoke((Action)delegate
                                    {
                                        TryLoadPackage(path, lTree, outXBRLFileName, changesInTreeWereMadeOld,
                                                                      changesInPackageWereMadeOld);

                                    });

                                }
                                else
                                {
                                    lTree.Dispatcher.Invoke((Action)delegate
                                    {
                                        window.IsBusy = false;

                                        MessageBox.Show(System.Windows.Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive == true),
                                            "Данная страница будет закрыта, так как указанного XBRL-файла в имеющемся Пакете отчетности не существует",
                                            "Информационное сообщение",
                                            MessageBoxButton.OK,
                                            MessageBoxImage.Information);

                                    });
                                }
                        }
                        #endregion



                    }).ContinueWith((t) =>
                    {
                        // A fault in the background work shows up here as t.Exception, and not as
                        // an exception thrown by the await, because ContinueWith runs whether or
                        // not the earlier task failed. That means the AggregateException catch
                        // below does not receive those faults. This continuation can run on a pool
                        // thread, yet it sets window.IsBusy and shows a MessageBox directly,
                        // without going through the dispatcher.
                        if (t.Exception != null)
                        {
                            window.IsBusy = false;
                            Logger.Log.Error("Ошибка получения шаблона.", t.Exception);
                            MessageBox.Show("Ошибка получения шаблона.", "Ошибка!", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                        lTree.Dispatcher.Invoke((Action)delegate
                        {

                            // The maximized state is recorded every time a load finishes, whether
                            // it succeeded or failed, so the next session can restore the window.
                            Settings.Maximized = Application.Current.MainWindow.WindowState == WindowState.Maximized;
                        });
                    });
                }
                catch (AggregateException exp)
                {
                    Logger.Log.Error("Ошибка загрузки таблиц", exp);
                    MessageBox.Show("Ошибка загрузки таблиц.", "Ошибка загрузки таблиц", MessageBoxButton.OK, MessageBoxImage.Error);
                }

            }
            catch (Exception exp)
            {
                Logger.Log.Error("Оибка получения элементов дерева", exp);
                MessageBox.Show("Оибка получения элементов дерева.", "Ошибка!", MessageBoxButton.OK, MessageBoxImage.Error);
                return;

            }
            finally
            {
                // This runs as soon as the first await yields, before the background load is done,
                // so window can be closed and set to null while the worker still uses it.
                if (window != null)
                {
                   if (!window.IsLoaded)
                   {
                       window.Close();
                       window = null;
                   }
                }
            }

        }

        // From MainViewModel.PackageOperations.cs: SavePackageAsync(bool): saves only, through Execute.OnUIThread (exists nowhere); the copy built,
        // MainViewModel.Package.cs's, saves and closes as ClosePackageCommandExecute_ needs.
        /// <summary>
        /// Причина : Необходимость сохранения пакета перед закрытием во внешнем методе до появления окна обозревателя XBRL-отчетов ConvertedReports.
        /// </summary>
        /// <param name="shouldSave">Указывает что пакет должен быть сохранен.</param>
        private async Task SavePackageAsync(bool shouldSave)
        {
            // Like the other Run-then-OnUIThread wrappers, the save itself runs on the UI thread.
            // SavePackage must not run on a worker thread.
            await Task.Run(() =>
            {
                Execute.OnUIThread(() =>
                {
                    if (shouldSave)
                    {
                        SavePackage();
                    }
                });
            });
        }

        // From MainViewModel.PackageOperations.cs: ClosePackageCommandExecute_(bool): ignores its flag and runs through Execute.OnUIThread; the copy built is
        // MainViewModel.Package.cs's, which closes through its own SavePackageAsync.
        private async Task<bool> ClosePackageCommandExecute_(bool messAboutClosePackage)
        {
            bool recept = false;

            // The lambda runs through Execute.OnUIThread and its result is read right after, so
            // the returned value is only correct when that call runs the lambda to completion
            // before returning. The method never awaits anything, and messAboutClosePackage is not
            // read.
            Execute.OnUIThread(() =>
            {
                try
                {
                    if (Package != null && Package.ChangesInPackageWereMade)
                    {
                        MessageBoxResult res = MessageBox.Show(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive), "Закрыть открытый пакет?",
                        "Подтверждение", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                        // Yes saves before closing, because ClosePackageOperations sets Package to
                        // null and nothing could be saved after it. Cancel matches neither branch
                        // and leaves the package open.
                        if (res == MessageBoxResult.Yes)
                        {
                            SavePackage();
                            ClosePackageOperations();
                            recept = true;
                        }
                        if (res == MessageBoxResult.No)
                        {
                            ClosePackageOperations();
                            recept = true;
                        }
                    }
                    else
                    {
                        if (Package != null)
                        {
                            ClosePackageOperations();
                            recept = true;
                        }
                    }

                    // This check is a catch-all. It also counts "nothing was open" as closed, and
                    // after Yes or No, Package is already null here. When Cancel is pressed,
                    // Package stays set, recept stays false and the caller must not go on.
                    if (Package == null)
                    {
                        recept = true;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log.Error(MethodInfo.GetCurrentMethod(), ex);
                }
            });

            return recept;
        }

        // From MainViewModel.PackageOperations.cs: SetFilterFromFactDataCommandExecute(): Execute.OnUIThread and Builder.TokenSourceForSearch exist nowhere;
        // SetFilterFromFactDataCommand runs SetFilterFromFactDataAsync (MainViewModel.Package.cs), whose token Esc cancels.
        private async void SetFilterFromFactDataCommandExecute()
        {
            // Task.Run only hands straight back to the UI thread, so the filter work itself still
            // runs on the UI thread.
            await Task.Run(() =>
            {
                Execute.OnUIThread(() =>
                {
                    if (Builder != null && Package != null && Package.XBRLInstance != null)
                    {
                        // If TokenSourceForSearch is null, the `?.` makes the whole left side
                        // null, so the search runs with CancellationToken.None and cannot be
                        // cancelled.
                        SetFilterFromFactData(Builder?.TokenSourceForSearch.Token ?? CancellationToken.None);
                    }
                });
            });
        }

        // From MainViewModel.PackageOperations.cs: SavePackageCommandExecute(): Execute.OnUIThread exists nowhere; the parameterless copy built is
        // MainViewModel.Package.cs's, with the busy indicator and the error message.
        private async void SavePackageCommandExecute()
        {
            await Task.Run(() =>
            {
                Execute.OnUIThread(() =>
                {
                    SavePackage();
                });
            });
        }

        // From MainViewModel.Package.cs: FormulaValidationAsync(object): the formula check without AsyncOperationInit, so the token it reads is
        // null, and with ClearLastAssertionsEvaluation, which exists nowhere; ValidateInstanceCommand runs
        // RunCheckFormulasAsync (MainViewModel.AsyncCommands.cs).
        /// <summary>
        /// Earlier assertion results are cleared before validation, so the log shows only this run.
        /// The validation log is built inside the worker task, after the check itself.
        /// </summary>
        private async void FormulaValidationAsync(object param)
        {
            ClearLastAssertionsEvaluation();

            int messagesCount = 0;
            Exception internalException = null;

            await Task.Factory.StartNew(
                    () =>
                    {
                        // Errors come back through internalException rather than being thrown, so
                        // the await itself does not fail for them.
                        PerformFormulaValidation(out messagesCount, out internalException);
                        BusyContent = "Формирование журнала проверки..";
                        ShowLastAssertionsEvaluationLogCommandExecute();
                    });

            if (internalException != null)
                MessageBox.Show(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive),
                    string.Format("Не удалось завершить проверку пакета \"{0}\"", Package.Name) + "(Подробности в лог-файле)",
                    "Ошибка!", MessageBoxButton.OK, MessageBoxImage.Error);
            else
                if (messagesCount == 0)
                    MessageBox.Show(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive),
                        string.Format("Проверка пакета \"{0}\" завершена.\r\n Ошибок не найдено.", Package.Name),
                        "Проверка завершена", MessageBoxButton.OK, MessageBoxImage.Information);
                else
                    MessageBox.Show(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive),
                        string.Format("Проверка пакета \"{0}\" завершена.\r\n Найдено ошибок: {1}.", Package.Name, messagesCount),
                        "Проверка завершена", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // From MainViewModel.ValidationAndFilters.cs: ValidateInstanceCommandExecute(): another product's check (MessageBoxWindow, HelpAction, MainWindow.IsBusy,
        // UnloadableTaxonomyException, TreeViewTaxonomyBuilder.GetAppropriateReportsFromPackage, Package.IsNodeChecked);
        // ValidateInstanceCommand runs RunCheckFormulasAsync (MainViewModel.AsyncCommands.cs).
        /// <summary>
        /// Выполняет проверку документа (выполнить проверку корректности документа)
        /// </summary>
        private async void ValidateInstanceCommandExecute()
        {
            // The work runs on a pool thread. Setting BusyContent from here relies on the property
            // being safe to change off the UI thread, while the dialogs are shown through the
            // dispatcher below.
            await Task.Factory.StartNew(() =>
                {
                    int messagesCount;
                    Exception exInternal;

                    BusyContent = "Проверка документа..";

                    PerformFormulaValidation(out messagesCount, out exInternal);

                    // A cancellation requested during the run is read first, so a cancelled run is
                    // not reported as passed. A new token source is then created, so the
                    // cancellation does not carry over into the next operation; the
                    // IsCancellationRequested check in the dispatcher callback sees the new source,
                    // which is never cancelled at that point.
                    bool isCancelled = CurentAsyncOperationCancellationTokenSource.IsCancellationRequested;
                    CurentAsyncOperationCancellationTokenSource = new CancellationTokenSource();

                    // Invoke blocks the worker until the dialogs close, so the busy flag is
                    // cleared only after the user has seen the result.
                    MainWindow.Dispatcher.Invoke((Action)(() =>
                    {
                        if (CurentAsyncOperationCancellationTokenSource.IsCancellationRequested)
                        {
                            BusyContent = "Выведение результатов..";
                        }

                        if (exInternal != null)
                        {
                            string outMess = "Произошла ошибка при проверке файла. Сообщение:\r\n" +
                                             exInternal.Message;
                            if (exInternal.InnerException != null)
                            {
                                outMess += "\r\nВнутренняя ошибка:\r\n" + exInternal.InnerException.Message;
                            }

                            MessageBoxWindow wind =
                                new MessageBoxWindow(new MessageBoxWindowViewModel(outMess, "Результаты проверки", true,
                                                                                           true, false, true,
                                                                                           HelpAction));
                            wind.ShowDialog();

                            // An unloadable taxonomy carries a list of causes. These are shown in
                            // a second dialog, numbered from 1, after the general error message.
                            var errorThatIndicatesThatAnUnloadableTaxonomyIsUsed = exInternal as UnloadableTaxonomyException;
                            if (errorThatIndicatesThatAnUnloadableTaxonomyIsUsed != null)
                            {
                                string outMes = "";
                                List<string> detailedMessages = errorThatIndicatesThatAnUnloadableTaxonomyIsUsed.Messages;
                                for (int j = 0; j < detailedMessages.Count; j++)
                                {
                                    // j + 1 is evaluated as an int before the string
                                    // concatenation, so the first line reads "1: ..." and not "01:
                                    // ...".
                                    outMes += j + 1 + ": " + detailedMessages[j] + "\r\n";
                                }

                                MessageBoxWindow windCauseOfError =
                                    new MessageBoxWindow(new MessageBoxWindowViewModel(outMes, "Причины возникновения ошибки при проверке файла",
                                                                                                true, false, false, false, null));
                                windCauseOfError.ShowDialog();
                            }
                        }
                        else if (!isCancelled)
                        {
                            string descriptionOfConformance = "";
                            var listOfSuitableReports = TreeViewTaxonomyBuilder.GetAppropriateReportsFromPackage();
                            // Each report goes on its own line with a dash indent. With no
                            // suitable reports the string stays empty.
                            descriptionOfConformance = listOfSuitableReports.Aggregate(descriptionOfConformance, (current, rep) => current + (@"      -  " + rep + "\n"));

                            // The error count line appears only when messagesCount is positive.
                            // Zero gives a clean success message.
                            string outMess = string.Format("Контроль выполнен.{0}\r\n" +
                                    "Документ целиком пригоден в качестве отчетности состоящей из следующих отчетов: \r\n{1}", (messagesCount > 0 ? string.Format("\r\nОбнаружены ошибки или предупреждения. Их кол-во: {0}.", messagesCount) : ""), descriptionOfConformance);
                            // The package is marked as checked even when warnings or errors were
                            // found. Only an exception or a cancelled run prevents it.
                            Package.IsNodeChecked = true;
                            MessageBoxWindow wind =
                                new MessageBoxWindow(new MessageBoxWindowViewModel(outMess, "Результаты проверки", true,
                                                                                           false, false, true,
                                                                                           HelpAction));
                            wind.ShowDialog();

                        }


                        MainWindow.IsBusy = false;
                    }));
                });
        }

        // From MainViewModel.ValidationAndFilters.cs: TreeTaxonomyExportToExcelCommandExecute(): another product's "ReportPackage" zip export (MessageBoxWindow,
        // HelpAction, MainWindow.IsBusy, PackageHandler, Utils, IXBRL, OutXBRLInstance, TaxonomyExportSettings, GetExport*);
        // TreeTaxonomyExportToExcelCommand runs ExportToExcelExecute (MainViewModel.AsyncCommands.cs).
        /// <summary>
        /// Сохраняет таксономию/форму с учетом фильтра + экспортирует данные в excel файл
        /// </summary>
        private async void TreeTaxonomyExportToExcelCommandExecute()
        {
            try
            {
                Stopwatch sw = new Stopwatch();
                sw.Start();
                GC.Collect();

                var structForTreeViewExport = new TreeViewItem();

                List<TreeViewItem> checkingReports = new List<TreeViewItem>();
                // This call fills checkingReports with the reports to check. The count it returns
                // is not used later.
                int cntOfLeafs = await Builder.GetCountOfReportsMeetTheCriterion(structForTreeViewExport,
                    CurentAsyncOperationCancellationTokenSource.Token, Package, checkingReports);
                SaveFileDialog saveFile = new SaveFileDialog
                {
                    AddExtension = true,
                    OverwritePrompt = true,
                    DefaultExt = ".zip",
                    ValidateNames = true,
                    FileName = "Выгрузка XBRL таксономии",
                    Title = "Укажите имя создаваемого файла",
                    Filter = "Zip files (*.zip)|*.zip"
                };
                var dialogResult = saveFile.ShowDialog();
                if (dialogResult == true)
                {
                    MainWindow.BusyContent = "Выполняется проверка разрезов..";
                    int maxCountOfReportItems;
                    // A missing or non-numeric setting falls back to 100000. The limit checked per
                    // report comes from Builder.MaxCountOfLeafs, not from this value.
                    var success = int.TryParse(ConfigurationManager.AppSettings["MaxCountOfLeafsForExport"], out maxCountOfReportItems);
                    if (!success)
                    {
                        maxCountOfReportItems = 100000;
                    }
                    Stopwatch stopwatch = new Stopwatch();
                    stopwatch.Start();
                    List<TreeViewItem> itemsWithHcGreaterThanSetValue = new List<TreeViewItem>(), itemsWithHcZerosTypedDomains = new List<TreeViewItem>();
                    // The branch check runs on a pool thread. It fills the two lists and may load
                    // and unload tree children as it goes.
                    await ExportCheckBranchesForExceedingMaxCountOfLeaves(checkingReports,
                        itemsWithHcGreaterThanSetValue, itemsWithHcZerosTypedDomains, CurentAsyncOperationCancellationTokenSource.Token);
                    

                    stopwatch.Stop();
                    TimeSpan timeResult = TimeSpan.FromTicks(stopwatch.Elapsed.Ticks);
                    Logger.Log.Info(string.Format("Продолжительность проверки: {0} " + Environment.NewLine, timeResult.ToString()));
                    MainWindow.BusyContent = "Подготовка к записи данных на диск..";

                    // A cancellation at this point ends the export quietly, logging only the
                    // elapsed time. The message block that follows is therefore reached only when
                    // there was no cancellation.
                    if (CurentAsyncOperationCancellationTokenSource.IsCancellationRequested)
                    {
                        sw.Stop();
                        TimeSpan time = TimeSpan.FromTicks(sw.Elapsed.Ticks);

                        Logger.Log.Info(string.Format("Продолжительность выполнения: {0} " + Environment.NewLine, time.ToString()));
                        return;
                    }

                    StringBuilder mess =
                        new StringBuilder("Выполнение операции прекращено пользователем." + Environment.NewLine);
                    if (CurentAsyncOperationCancellationTokenSource.IsCancellationRequested)
                    {
                        MessageBoxWindow wind =
                            new MessageBoxWindow(new MessageBoxWindowViewModel(mess.ToString(), "Прерывание операции",
                                                                               true,
                                                                               false, false, true,
                                                                               HelpAction));
                        MainWindow.IsBusy = false;
                        wind.ShowDialog();
                        return;
                    }
                    int numOfNodesForFilter = 0;
                    // Reports over the limit are listed by name and code. The zero-combination
                    // reports are added to numOfNodesForFilter only inside this branch, so zero
                    // reports on their own do not trigger the pause dialog.
                    if (itemsWithHcGreaterThanSetValue.Count != 0)
                    {
                        numOfNodesForFilter = itemsWithHcGreaterThanSetValue.Count;
                        mess.
                            AppendLine(string.Format("Количество позиций с приоизошедшим превышением количества разрезов, для которых применена настройка фильтров: {0}", numOfNodesForFilter)
                                );

                        foreach (TreeViewItem report in itemsWithHcGreaterThanSetValue)
                        {
                            mess.Append(report.Name + ' ' + report.Code + Environment.NewLine);
                        }
                        numOfNodesForFilter += itemsWithHcZerosTypedDomains.Count;
                    }

                    if (itemsWithHcZerosTypedDomains.Count != 0)
                    {
                        mess.Append(Environment.NewLine);
                        mess.
                            AppendLine(string.Format("Количество позиций с нолевыми типизированными разрезами, для которых по возможности проведена авторфильтрация: {0}", itemsWithHcZerosTypedDomains.Count)
                                );

                        foreach (TreeViewItem report in itemsWithHcZerosTypedDomains)
                        {
                            mess.Append(report.Name + ' ' + report.Code + Environment.NewLine);
                        }
                        mess.Append(Environment.NewLine);
                    }
                    // The busy overlay is lifted while the dialog is open and restored after it,
                    // so the user can read the list before export continues.
                    if (numOfNodesForFilter > 0)
                    {
                        mess.Append(Environment.NewLine + "Экспорт продолжится после нажатия кнопки ОК.");

                        MainWindow.IsBusy = false;

                        MessageBoxWindow wind =
                            new MessageBoxWindow(new MessageBoxWindowViewModel(mess.ToString(), "Прерывание операции",
                                                                               true,
                                                                               false, false, true,
                                                                               HelpAction));
                        wind.ShowDialog();

                        MainWindow.IsBusy = true;
                    }
                    if (CurentAsyncOperationCancellationTokenSource.IsCancellationRequested)
                    {
                        mess = new StringBuilder("Экспорт данных прерван пользователем. " + Environment.NewLine +
                                                 "Сформированные компоненты будут сохранены.");
                        MessageBoxWindow wind =
                            new MessageBoxWindow(new MessageBoxWindowViewModel(mess.ToString(), "Прерывание операции",
                                                                               true,
                                                                               false, false, true,
                                                                               HelpAction));
                        wind.ShowDialog();
                    }
                    MainWindow.IsBusy = true;

                    sw.Stop();
                    MainWindow.IsBusy = false;
                    TimeSpan times = TimeSpan.FromTicks(sw.Elapsed.Ticks);

                    Logger.Log.Info(string.Format("Продолжительность выполнения до открытия файлов на листы: {0} " + Environment.NewLine, times.ToString()));
                    sw.Reset();
                    sw.Start();
                    // Clearing the change flag before export lets the export steps that follow
                    // start from an unchanged state.
                    Builder.ChangesWereMade = false;

                    TaxonomyExportSettings taxonomyExportSettings = new TaxonomyExportSettings(Guid.NewGuid());
                    // A new settings file with a fresh Guid is written for every export. A copy is
                    // placed in the output folder later.
                    taxonomyExportSettings.CreateFile(Package.PathForPackage + "exportSettings.xml");

                    bool hadError;
                    List<Positions> excelReport = GetExportExcelExport(Package, out hadError, taxonomyExportSettings);

                    /* create application level element that could be used for auto filtering */
                    XElement exportAppInfo = GetExportAppInfo(Package);

                    // ReportPackage is rebuilt from scratch on every export, so files left from an
                    // earlier export never get into the zip.
                    string savingPath = Path.Combine(Package.PathForPackage + @"ReportPackage\");
                    if (Directory.Exists(savingPath))
                    {
                        Directory.Delete(savingPath, true);
                    }
                    PackageHandler.CreatePackage(savingPath + @"META-INF\", Package.GetInstanceDocumentName(),
                                                 Package.GetInstanceDocumentName().Replace("xml", "zip"), "", "",
                                                 new List<string>() { @"/reports/" + Package.Name + ".xbrl" });
                    string reportsPath = savingPath + "reports\\";
                    Directory.CreateDirectory(reportsPath);
                    File.Copy(Path.Combine(Package.PathForPackage, Package.PackageFileName), reportsPath + Package.PackageFileName, true);
                    bool hadErrorInGenerationOfSpreadSheet, hadWarningInGenerationOfSpreadSheet;
                    taxonomyExportSettings.StandaloneExcelFilePath =
                        GetExportToExcel(Package, savingPath + "reports\\", out hadErrorInGenerationOfSpreadSheet, out hadWarningInGenerationOfSpreadSheet, excelReport,
                                         exportAppInfo);
                    // The trailing backslash is removed because the paths below add "\\reports"
                    // themselves.
                    if (savingPath.EndsWith(@"\"))
                    {
                        savingPath = savingPath.Substring(0, savingPath.Length - 1);
                    }
                    // The folder created by the spreadsheet step is deleted and built again in the
                    // fixed layout: Data\Reports, the package data folder under the package name,
                    // and exportSettings.xml.
                    Directory.Delete(Path.Combine(savingPath + "\\reports", taxonomyExportSettings.StandaloneExcelFilePath), true);

                    Directory.CreateDirectory(Path.Combine(savingPath + "\\reports", taxonomyExportSettings.StandaloneExcelFilePath, "Data", "Reports"));

                    Utils.CopyDir(Package.PathForPackage + "Data\\" + Path.GetFileNameWithoutExtension(Package.PackageFileName),
                                  Path.Combine(savingPath + "\\reports", taxonomyExportSettings.StandaloneExcelFilePath + "\\" + Package.Name));

                    Utils.CopyDir(Package.PathForPackage + "Data\\Reports\\",
                                  Path.Combine(savingPath + "\\reports", taxonomyExportSettings.StandaloneExcelFilePath + "\\Data\\Reports"));

                    File.Copy(Path.Combine(Package.PathForPackage, "exportSettings.xml"), Path.Combine(savingPath + "\\reports", taxonomyExportSettings.StandaloneExcelFilePath + "\\exportSettings.xml"), true);

                    bool exportPerformedSuccessfully;
                    // A zip is produced only when spreadsheet generation had no error. Warnings
                    // still allow the zip and are mentioned in the message.
                    if (!hadErrorInGenerationOfSpreadSheet)
                    {
                        var filesToZip = Utils.GetFilesAndFolders(Path.Combine(savingPath, "META-INF"));
                        filesToZip.AddRange(Utils.GetFilesAndFolders(Path.Combine(savingPath, "reports")));
                        PackageHandler.ZipFile(filesToZip, saveFile.FileName, savingPath);
                        MessageBoxWindow wind;
                        exportPerformedSuccessfully = true;
                        string addendumForHadWarningOrNot;
                        if (hadWarningInGenerationOfSpreadSheet)
                        {
                            addendumForHadWarningOrNot = " Менее критические ошибки возникли во время экспорта.";
                            wind =
                            new MessageBoxWindow(new MessageBoxWindowViewModel(
                                String.Format("{0}{1}{2}Таксономия успешно выгружена.", maxCountOfReportItems > 0 ? String.Format("{0}{1} разрезов.", string.Format("Разрезы были ограничены до {0}", 150000), Environment.NewLine) : "", addendumForHadWarningOrNot, Environment.NewLine), "Экспорт данных",
                                true, false, false, true, HelpAction));
                        }
                        else
                        {
                            wind =
                            new MessageBoxWindow(new MessageBoxWindowViewModel(
                                String.Format("{0}{1}Таксономия успешно выгружена.", maxCountOfReportItems > 0 ? String.Format("{0}{1} разрезов.", string.Format("Разрезы были ограничены до {0}", 150000), Environment.NewLine) : "",
                                    Environment.NewLine), "Экспорт данных",
                                true, false, false, true, HelpAction));
                        }

                        wind.ShowDialog();
                    }
                    else
                    {
                        exportPerformedSuccessfully = false;
                        MainWindow.IsBusy = false;
                        MessageBoxWindow wind = new MessageBoxWindow(new MessageBoxWindowViewModel(
                            String.Format("{0}{1}Про возникновении ошибки, экспорт таксономии в Excel прекращен. Ошибка: " + Environment.NewLine + taxonomyExportSettings.CauseOfError, maxCountOfReportItems > 0 ? String.Format("{0}{1} разрезов.", string.Format("Разрезы были ограничены до {0}", 150000), Environment.NewLine) : Environment.NewLine,
                                Environment.NewLine),
                            "Экспорт данных", true, false, false, true, HelpAction));
                        wind.ShowDialog();
                    }
                    if (exportPerformedSuccessfully)
                    {
                        var pathToReportPackage = Package.GetPackagePath();
                        bool retryDelete;
                        // The current package file must be deleted before the new zip can take its
                        // name. If deletion fails, a dialog explains the replacement. Answering
                        // false tries the delete again, and any other answer carries on without
                        // deleting.
                        do
                        {
                            retryDelete = false;
                            try
                            {
                                File.Delete(pathToReportPackage);
                            }
                            catch (Exception ex)
                            {
                                MainWindow.IsBusy = false;
                                string messageText =
                                    String.Format("{0}{1}{1} \r\nбудет заменен пакетом с отчетностью, которая пригодна для автоматической проверки в ПОГАР.\r\n Текущий пакет, вмести с файлами для восстановления таксономии, сохраняется в отдельной папке",

                                                                    Package.GetPackagePath().Replace(Package.PathForPackage, ""),
                                                                    Environment.NewLine);



                                MessageBoxWindow messageBoxWindow =
                                   new MessageBoxWindow(
                                       new MessageBoxWindowViewModel(
                                          messageText, "Экспорт данных",
                                           true, false, true, false, HelpAction));
                                if (messageBoxWindow.ShowDialog() == false)
                                {
                                    retryDelete = true;
                                }
                                else
                                {
                                    MainWindow.IsBusy = true;
                                }
                            }
                        } while (retryDelete);
                        pathToReportPackage = Path.Combine(Package.PathForPackage, Package.GetInstanceDocumentName().Replace("xml", "zip"));



                        try
                        {
                            // If the move fails, for example because the old file is still there,
                            // the new zip goes to the configured temporary directory instead.
                            // Moving is tried first, then copying with overwrite.
                            File.Move(pathToReportPackage, Package.GetPackagePath());
                            Package.ChangesWereMade = false;
                        }
                        catch (Exception ex)
                        {
                            // The configured value is joined to the file name by plain
                            // concatenation, so it is expected to end with a path separator.
                            string path = ConfigurationManager.AppSettings["TempPackageDirForXBRLPackages"];
                            if (!Directory.Exists(path))
                            {
                                Directory.CreateDirectory(path);
                            }
                            try
                            {
                                File.Move(pathToReportPackage, path + Package.GetInstanceDocumentName().Replace("xml", "zip"));
                            }
                            catch (Exception e1)
                            {
                                FileInfo fr = new FileInfo(pathToReportPackage);
                                fr.CopyTo(path + Package.GetInstanceDocumentName().Replace("xml", "zip"), true);
                            }

                            MainWindow.IsBusy = false;
                            MessageBoxWindow wind;
                            // The first time the fallback is used for a file other than the
                            // instance itself, the update warning is also suppressed. After that
                            // haveToReRemoveOutReportsFromTempDirectoryPath stays true and only
                            // the relocation message is shown.
                            if (!haveToReRemoveOutReportsFromTempDirectoryPath &&
                                pathToReportPackage.Split('\\')[pathToReportPackage.Split('\\').Length - 1] != Package.XBRLInstanceFileName)
                            {

                                wind = new MessageBoxWindow(new MessageBoxWindowViewModel(
                                    String.Format("В случае, если в дальнейшем Вам понадобится сформировать еще один проект, то пакет с отчетностью, который пригоден для автоматической загрузки в ПОГАР, необходимо временно переместить из каталога \r\n{0}\r\n в новый, ранее не существующий каталог",

                                            path + Package.GetInstanceDocumentName().Replace("xml", "zip")),
                                                    "Экспорт данных",
                                    true, false, false, true, HelpAction));
                                haveToReRemoveOutReportsFromTempDirectoryPath = true;
                                object sendNullObj = null;
                                DontWriteUpdateWarning(sendNullObj);
                                MainWindow.IsBusy = false;
                            }
                            else
                            {
                                wind = new MessageBoxWindow(new MessageBoxWindowViewModel(
                                    String.Format("В случае, если в дальнейшем Вам понадобится сформировать еще один проект, то пакет с отчетностью, который пригоден для автоматической загрузки в ПОГАР, необходимо временно переместить из каталога \r\n{0}\r\n в новый, ранее не существующий каталог",

                                                    path + Package.GetInstanceDocumentName().Replace("xml", "zip")),
                                                    "Экспорт данных",
                                    true, false, false, true, HelpAction));
                                haveToReRemoveOutReportsFromTempDirectoryPath = true;
                            }
                            wind.ShowDialog();

                        }
                        // From here on the package points at the exported folder. Later saves and
                        // validation read from it, not from the old location.
                        Package.PathForPackage = !String.IsNullOrEmpty(taxonomyExportSettings.StandaloneExcelFilePath)
                                                    ? Path.Combine(savingPath, "reports", taxonomyExportSettings.StandaloneExcelFilePath)
                                                    : Path.Combine(savingPath, "reports");

                        // When taxonomy and instance share a name, the instance is rebuilt from
                        // the tree and copied into the package folder. Otherwise the package saves
                        // its own files.
                        if (Package.TaxonomyNameAndInstanceDocNameAreTheSame)
                        {
                            string instanceXmlPath = Path.Combine(Builder.BufferPath, Package.Name + ".xml");
                            OutXBRLInstance reportInstance = new OutXBRLInstance(Builder.Loader,
                                                            Builder.Taxonomy,
                                                            GridTreeView,
                                                            Builder.Facts,
                                                            Builder.FactValueObjects,
                                                            Package.Name);
                            reportInstance.Save(instanceXmlPath);
                            File.Copy(instanceXmlPath, Path.Combine(Package.PathForPackage, Package.Name + ".xml"));
                        }
                        else
                        {
                            Package.SaveFilesOfPackages(true, true);
                        }

                        // The entry point is stored with a leading backslash so it can be appended
                        // straight to a root directory, as the validation method does.
                        Package.XsdPointEntryName = @"\reports\" + Package.Name + @"\Data\" + Package.XSDFileName;

                        MainWindow.IsBusy = true;
                        IXBRLReadWriteModel model = new IXBRLReadWriteModel();
                        IXBRL ixbrl = new IXBRL();

                        // For each loaded taxonomy document, every dimension that has a
                        // dimension-default arc in a report role that also has a notAll arc is
                        // added as a row of AxisTable. The table definition file is then
                        // rewritten, and the definition and DTS are reloaded so the loader's
                        // constraints follow the new file.
                        foreach (var tab in Builder.Loader.ListLoadedTaxonomyRelDocument)
                        {

                            System.Data.DataTable axisTable = new System.Data.DataTable("AxisTable");
                            axisTable.RemotingFormat = SerializationFormat.Binary;
                            // The single column holds the xlink:label of each default dimension
                            // locator found.
                            axisTable.Columns.Add("developmentGA");
                            foreach (var report in Package.Reports)
                            {
                                var reportHref = report.ExtendedLinkRole;
                                // The role is put straight into the XPath, so a role containing an
                                // apostrophe would break the expression.
                                var findDevelopment =
                                    tab.DefXmlDoc.SelectSingleNode("//link:definitionLink[@xlink:role='" + reportHref +
                                                                   "']//link:definitionArc[@xlink:arcrole='http://xbrl.org/int/dim/arcrole/notAll']",
                                                                   model.GetNodeManager(tab.DefXmlDoc));
                                if (findDevelopment != null)
                                {
                                    var to =
                                        findDevelopment.Attributes.GetNamedItem("xlink:to") ??
                                        findDevelopment.Attributes.GetNamedItem("to");
                                    var findTheDimensionDefault =
                                        tab.DefXmlDoc.SelectNodes("//link:definitionLink[@xlink:role='" + reportHref +
                                                                  "']//link:definitionArc[@xlink:arcrole='http://xbrl.org/int/dim/arcrole/dimension-default']",
                                                                  model.GetNodeManager(tab.DefXmlDoc));

                                    for (int i = 0; i < findTheDimensionDefault.Count; i++)
                                    {
                                        var findTheFromValue =
                                            findTheDimensionDefault[i].Attributes.GetNamedItem("xlink:from") ??
                                            findTheDimensionDefault[i].Attributes.GetNamedItem("from");

                                        if (findTheFromValue != null && to != null)
                                        {
                                            var findFrom =
                                            tab.DefXmlDoc.SelectSingleNode("//link:definitionLink[@xlink:role='" + reportHref +
                                                                       "']//link:definitionArc[@xlink:arcrole='http://xbrl.org/int/dim/arcrole/dimension-default']/link:loc[@xlink:label='" + findTheFromValue.Value + "']",
                                                                       model.GetNodeManager(tab.DefXmlDoc));

                                            if (findFrom != null)
                                            {
                                                var atr = findFrom.Attributes.GetNamedItem("xlink:href") ??
                                                          findFrom.Attributes.GetNamedItem("href");

                                                if (atr != null)
                                                {
                                                    // Only the fragment after the first '#' identifies
                                                    // the concept. An href with no '#' is used as it is.
                                                    var key = atr.Value.Contains("#")
                                                                  ? atr.Value.Split(new[] { '#' }, 2)[1]
                                                                  : atr.Value;
                                                    // The indexer is assumed to return null for an
                                                    // unknown key. If it throws instead, the outer catch
                                                    // ends the export.
                                                    var dim = tab.Dts.Concepts[key];
                                                    if (dim != null)
                                                    {
                                                        var axeRowss = axisTable.NewRow();
                                                        axeRowss["developmentGA"] =
                                                            findFrom.Attributes.GetNamedItem("xlink:label").Value;
                                                        axisTable.Rows.Add(axeRowss);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            ixbrl.AddTableAxis(ref tab.TableDefinition, axisTable);
                            File.WriteAllText(tab.FileLocation, tab.TableDefinition.ToString());
                            tab.DefXmlDoc = new XmlDocument();
                            tab.DefXmlDoc.Load(tab.FileLocation);
                            // The DTS is rebuilt from the file just written, so it matches the
                            // table definition that now contains the axis table.
                            tab.Dts = new Dts(null);
                            XmlCachingResolver resolv = new XmlCachingResolver(true, Builder.Loader);
                            tab.Dts.LoadDefinition(tab.DefXmlDoc, tab.FileLocation);
                            tab.Dts.LoadTablesFromDefinition(null, "");
                            Builder.Loader.ReLoadConstraints(tab.Dts.Definitions, tab.DefXmlDoc);
                        }
                        Builder.Loader.Serialize();
                        Loader.GetInstance().AddDocumentFromLocal(Package.XSDFileName);
                        // The package is saved marked as containing problems until a later
                        // validation clears that state.
                        Package.MarkPackageAsContainingProblems = true;
                        Package.SaveFilesOfPackages(true, true);
                        MainWindow.IsBusy = false;

                        string isTemporaryUsedBcPathWasntFound = "";
                        XmlCachingResolver resolver = new XmlCachingResolver(true, Builder.Loader,
                           TreeViewTaxonomyBuilder.GetSerializedDirPath(Package.Version, ref isTemporaryUsedBcPathWasntFound) + @"Tapioca\");
                        XbrlDocument xbrl = new XbrlDocument(null, Path.Combine(Package.PackageRootDir, Package.GetPackageFilePath()), "", "", resolver);
                        if (xbrl.DocType == "xbrl")
                        {

                            {
                                string baseXsdIRI = Package.PackageRootDir + Package.XsdPointEntryName;

                                InstanceDocument instance = new InstanceDocument(xbrl, resolver, Builder.Loader,
                                                                                baseXsdIRI, Package.CachedDts);

                                foreach (Fact fact in xbrl.Facts)
                                {
                                    // Empty numeric values become "0" in the document that was
                                    // loaded. This happens before the DTS is attached.
                                    if (fact.IsNumeric && fact.Value == "")
                                    {
                                        fact.Value = "0";
                                    }
                                }
                                if (Package.CachedDts == null)
                                {
                                    Package.CachedDts = instance.Dts;
                                }
                                else
                                {

                                    // The cached DTS replaces the one the instance loaded, and the
                                    // builder's loader is reattached, because the cached DTS may
                                    // carry a loader from an earlier run.
                                    instance.Dts = Package.CachedDts;
                                    instance.Dts.Loader = Builder.Loader;
                                }
                                if (instance.Dts.SchemaLoadedWithoutMistakes)
                                {
                                    instance.Dts.Loader = Builder.Loader;
                                    var validateInstance = new ValidateInstance(instance, Builder.Loader);
                                    // Documents from a taxonomy loaded for the first time are
                                    // merged into the loader's list. The list is then
                                    // de-duplicated and null entries are removed.
                                    if (!Builder.Loader.IsAlreadyLoaded(xbrl.Taxonomy.FullURI, instance.Dts))
                                    {
                                        Builder.Loader.ListLoadedTaxonomyRelDocument.AddRange(
                                            instance.Dts.ListLoadedTaxonomyRelDocument);
                                        Builder.Loader.ListLoadedTaxonomyRelDocument =
                                            Builder.Loader.ListLoadedTaxonomyRelDocument.Distinct().ToList();
                                        Builder.Loader.ListLoadedTaxonomyRelDocument.RemoveAll(
                                            (taxonomyRel) => taxonomyRel == null);
                                    }
                                }
                            }
                        }
                    }
                    // Full collection after export releases the large tables and documents built
                    // during the run.
                    GC.Collect();
                }
                else
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                MainWindow.IsBusy = false;
                MessageBoxWindow winds =
                        new MessageBoxWindow(new MessageBoxWindowViewModel(
                                                String.Format(
                                                    "При выгрузке таксономии в файл Excel возникла ошибка.{0} {1}",
                                                    Environment.NewLine, ex.ToString()), "Сообщение об ошибке",
                                                true, false, false, true, HelpAction));
                winds.ShowDialog();
            }
        }

        // From MainViewModel.ExcelExportAndSettings.cs: СreateReportingPackegeCommandExecute(): another product's package form (PackageFormInvoker, PackageForm,
        // ReportingPackage, ValidationResultOfInputData, StatusStringFormer, ChangeWithPackageModel, ResultOfOperation,
        // SettingInfo members); СreateReportingPackegeCommand runs PackageExecute (MainViewModel.AsyncCommands.cs).
        #region СreateReportingPackege

        /// <summary>
        /// This is async void, so exceptions after the await are not seen by any caller. Both catch
        /// blocks show a message and log instead.
        /// </summary>
        public async void СreateReportingPackegeCommandExecute()
        {
            bool successFlag = true; // Был ли дожат флажок успешного создания пакета в диалоге.
            SettingInfo newSettings = new SettingInfo();

            try
            {
                // The old builder is dropped before the dialog opens, so even a cancelled creation
                // leaves the view model without a builder.
                Builder = null;

                // Получаем версию Отчетного пакета.
                var formInvoker = new PackageFormInvoker();
                var formViewModel = formInvoker.Create(new CommonSettings(new CustomSettingsController()), this);
                var packageForm = new PackageForm(formViewModel);

                packageForm.Owner = Application.Current.Windows
                                             .OfType<Window>().SingleOrDefault(x => x.IsActive);

                packageForm.ShowInTaskbar = false;

                // показываем контрол
                var result = packageForm.ShowDialog();

                // A closed or cancelled dialog clears successFlag. An empty version also clears
                // it, but the validation below still runs.
                if (result.HasValue && result.Value == true)
                {
                    if (string.IsNullOrWhiteSpace(formViewModel.VersionValue))
                    {
                        System.Windows.MessageBox.Show("Необходимо выбрать версию пакета.");
                        successFlag = false;
                    }

                    newSettings.VersionInformation = formViewModel.VersionValue;
                }
                else
                {
                    System.Windows.MessageBox.Show("Необходимо выбрать версию пакета.");
                    successFlag = false;
                }

                // Валидируем входные данные: ИНН, Корп. №, ЦО.
                if (result == true)
                {
                    // Validation failures only show a message and do not clear successFlag. A
                    // package is then still created, but without the INN, corporate number and
                    // division code.
                    var validationResult = ReportingPackage.Instance.ValidateInputData(newSettings.VersionInformation,
                                                                                        formViewModel.InnValue,
                                                                                        formViewModel.FullCorpNumberValue,
                                                                                        new CommonSettings(new CustomSettingsController()));

                    switch (validationResult)
                    {
                        case ValidationResultOfInputData.InnIsNull:
                            System.Windows.MessageBox.Show("Необходимо указать ИНН.");
                            break;
                        case ValidationResultOfInputData.FullCorpNumberIsNull:
                            System.Windows.MessageBox.Show("Необходимо указать корпоративный номер.");
                            break;
                        case ValidationResultOfInputData.FullCorpNumberIsIncorrect:
                            System.Windows.MessageBox.Show("Не найден в справочнике корпоративный номер.");
                            break;
                        case ValidationResultOfInputData.DivisionCodeIsNull:
                            System.Windows.MessageBox.Show("Необходимо указать ЦО.");
                            break;
                        case ValidationResultOfInputData.DivisionCodeIsIncorrect:
                            System.Windows.MessageBox.Show("Не найден в справочнике ЦО или выбранных ЦО.");
                            break;
                        case ValidationResultOfInputData.DivisionCodeDontMatchWithCorpNumber:
                            System.Windows.MessageBox.Show("ЦО не соответствует корпоративному номеру.");
                            break;
                        case ValidationResultOfInputData.OkInputData:
                            newSettings.Inn = formViewModel.InnValue;
                            newSettings.FullCorpNumber = formViewModel.FullCorpNumberValue;
                            newSettings.DivisionCode = formViewModel.DivisionCodeValue;
                            break;
                        default:
                            System.Windows.MessageBox.Show("Получена неожиданная ошибка при проверке данных.");
                            break;
                    }
                }

                // Начиниаем создание пакета отчетности, если получены необходимые данные.
                if (successFlag)
                {
                    // Сохранение настроек для данного пакета и версии по умолчанию.
                    try
                    {
                        if (result == true)
                        {
                            newSettings.UsePreviousVersionOfArchive = formViewModel.UsePreviousVersionOfArchiveValue;
                            // The default configuration name joins INN, user domain and version,
                            // for example "7700000000" + "CORP" + "5" gives "7700000000CORP5".
                            newSettings.NameOfDefaultPackageConfiguration = newSettings.Inn + Environment.UserDomainName + newSettings.VersionInformation;
                            newSettings.NumberOfVersion = 1;

                            newSettings.NameOfLastOpenedPackage = formViewModel.LastOpenedPackage;

                            newSettings.VersionInformation = formViewModel.VersionValue;

                            if (!newSettings.Save())
                            {
                                successFlag = false;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        successFlag = false;
                        System.Windows.MessageBox.Show("Получена неожиданная ошибка при сохранении настроек.");
                        Logger.Log.Error($"Получена неожиданная ошибка при сохранении настроек: {ex.Message}.");
                    }
                }

                if (successFlag)
                {
                    // Создание пакета.
                    try
                    {
                        if (result == true)
                        {
                            Package = new PackageModel(newSettings, formViewModel.VersionValue);
                            Package.CurrentPackage = formViewModel.SelectedPackageType;

                            this.Builder = new TreeViewTaxonomyBuilder(Package);
                            Builder.BuildingMessage = StatusStringFormer.FormByOperation(StatusStringFormer.BuildingOperation);

                            Package.PackageCreateState = Builder.BuildingMessage;
                            IsBusy = true;
                            BusyContent = "Инициализация";

                            // The tree is built only if Package.Create reports success. A false
                            // result ends the method silently, with IsBusy left true.
                            successFlag = await Package.Create(newSettings); // Произошла ошибка в процессе создания пакета?
                            if (successFlag)
                            {
                                ChangeWithPackageModel caller = new ChangeWithPackageModel(Package);
                                ResultOfOperation resultOfOperation = caller.StartOperation((Package) =>
                                {
                                    Builder.ClearFacts();
                                    // This list of abstract namespaces is passed to LoadTree when
                                    // the tree is built.
                                    string[] namespaces =
                                    {
                                        NS.NsAbstract,NSC2_2017_01.NsAbstract,NSC2_2015_10.NsAbstract,
                                        NSC2_2015_05.NsAbstract,NSC2_2014_11.NsAbstract,
                                        NSC2_2014_04.NsAbstract,NSC2_2013_09.NsAbstract,
                                        NSC2_2013_08.NsAbstract,NSC2_2013_05.NsAbstract,
                                        NSC2_2013_02.NsAbstract,NSC2_2012_11.NsAbstract,
                                        NSC2_2012_08.NsAbstract,NSC2_2012_05.NsAbstract
                                    };
                                    Builder.LoadTree(namespaces, Package);
                                    return true;
                                });

                                if (resultOfOperation == ResultOfOperation.Ok)
                                {
                                    IsBusy = false;
                                    Package.SaveOpenedPackage();
                                    // The Ok status replaces the building message only if nothing
                                    // else changed the state during the build.
                                    if (Package.PackageCreateState == Builder.BuildingMessage)
                                    {
                                        Package.PackageCreateState = StatusStringFormer.FormByOperation(StatusStringFormer.OkOperation);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Windows.MessageBox.Show("Получена неожиданная ошибка при создании пакета.");
                        Logger.Log.Error($"Получена неожиданная ошибка при создании пакета: {ex.Message}.");
                        return;
                    }
                }

            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Произошла ошибка во время создания пакета. Детали в файле лога.");
                Logger.Log.Error($"Ошибка в процессе создания пакета: {ex.Message}");
            }
        }
        #endregion
    }
}
