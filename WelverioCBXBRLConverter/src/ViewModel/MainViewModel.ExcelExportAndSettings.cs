/*
 * Runs the Excel export of the taxonomy tree in the background and handles several main-window
 * commands: settings, deleting attached files and periods, program update, the about box and
 * taxonomy checks. The export runs as a task. Each chosen root report is opened with an
 * ExportToExcelController, then ProcessTreeForExport walks its subtree depth-first, loading
 * children on demand, writing a row for each editable node and unloading subtrees again. Both
 * export methods share one ExportToExcelRow: its level map holds the current path and its Index
 * counts rows. Period deletion removes facts from the XBRL instance, past values from Builder, the
 * period's column and then the period itself. The dialog commands build modal windows whose
 * view-model callbacks set DialogResult and close them.
 */
using System;
using System.IO;
using GalaSoft.MvvmLight;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Windows;
using System.Configuration;
using System.Windows.Documents;
using System.Linq;
using System.Windows.Controls;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using TaxonomyReader;
using Diwen.Xbrl;
using Welverio.CB.XBRL_Converter.Helpers;
using Welverio.CB.XBRL_Converter.Model;
using Welverio.CB.XBRL_Converter.Xbrl_Handle;
using Welverio.CB.XBRL_Converter.View;
using Telerik.Windows.Controls;
using TaxonomyReaderApp;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Media;
using Welverio.CB.XBRL_Converter.Export;
using Welverio.CB.XBRL_Converter.Log;
using Welverio.CB.XBRL_Converter.Config;
using CommonInfrastructure;

namespace Welverio.CB.XBRL_Converter.ViewModel
{
    using TreeViewItem = TaxonomyReaderApp.TreeViewItem;

    /// <summary>
    /// Модель отображения для основного окна программы.
    /// </summary>
    public sealed partial class MainViewModel : ViewModelBase, IMainViewModel
    {
        #region ExportToExcel

        /// <summary>
        /// Returns a started task that exports each root in exportItems to Excel and yields one
        /// combined ExportProcessResult. Roots listed in itemsWithHcGreaterThanSetValue are
        /// exported only in FullMode, and roots listed in itemsWithHcZerosTypedDomains are not
        /// exported in any mode. The result is Ok with a summary message when the loop completes,
        /// or Cancel when the token fires. A report whose result is neither Ok nor RowIndexChanged
        /// stops the loop and is returned as produced. An exception becomes Error.
        /// </summary>
        private Task<ExportProcessResult> ProcessExportToExcel(string exportFoledPath, List<TreeViewItem> exportItems, List<TreeViewItem> itemsWithHcGreaterThanSetValue, List<TreeViewItem> itemsWithHcZerosTypedDomains, ExportToExcelMode exportMode, bool useFormat, CancellationToken token)
        {
            // The path is checked on the calling thread, so a blank path throws at once rather
            // than inside the task.
            if (string.IsNullOrWhiteSpace(exportFoledPath))
            {
                throw new ArgumentNullException(nameof(exportFoledPath));
            }

            // Null lists are treated as empty; with no exportItems the task exports nothing and
            // reports that no report was written.
            if (exportItems == null)
            {
                exportItems = new List<TreeViewItem>();
            }

            if (itemsWithHcGreaterThanSetValue == null)
            {
                itemsWithHcGreaterThanSetValue = new List<TreeViewItem>();
            }

            if (itemsWithHcZerosTypedDomains == null)
            {
                itemsWithHcZerosTypedDomains = new List<TreeViewItem>();
            }

            // One result object is captured by the task and overwritten by each report's
            // BeginExport and tree walk, so after the loop it holds the last report's outcome. It
            // starts as Ok, so an empty run still ends Ok.
            ExportProcessResult taskResult = new ExportProcessResult()
            {
                Result = ExportProcessResultType.Ok
            };


            return Task.Factory.StartNew(() =>
            {
                try
                {
                    // If the token is already cancelled when the task starts, all work is skipped
                    // and Cancel is returned with its own message.
                    if (!token.IsCancellationRequested)
                    {
                        var exportedCount = 0;
                        Logger.Log.Info($"{DateTime.Now.ToLongDateString()} {DateTime.Now.ToLongTimeString()} Начало выгрузки в MS Excel.");
                        Stopwatch sw = Stopwatch.StartNew();
                        var itemsCount = exportItems.Count;

                        // Example: take three roots where the second is in
                        // itemsWithHcGreaterThanSetValue and the third is in
                        // itemsWithHcZerosTypedDomains. In a non-full mode only the first is
                        // written and exportedCount ends at 1; in FullMode the first two are
                        // written and it ends at 2.
                        for (var i = 0; i < itemsCount; i++)
                        {
                            var currentExportItem = exportItems[i];
                            // Cancellation is checked before each root and again on both sides of
                            // the branch-length scan, so a long scan is not followed by an export
                            // that is no longer wanted.
                            if (token.IsCancellationRequested)
                            {
                                break;
                            }

                            bool isFullMode = (exportMode == ExportToExcelMode.FullMode);
                            if (!itemsWithHcGreaterThanSetValue.Contains(currentExportItem) || isFullMode)
                            {
                                if (!itemsWithHcZerosTypedDomains.Contains(currentExportItem))
                                {
                                    if (token.IsCancellationRequested)
                                        break;

                                    // The longest branch under this root becomes
                                    // HierarchyLevelsMaxCount in the settings, so it has to be
                                    // known before the controller for this report is created.
                                    int maxLength = this.Builder.GetMaxLengthOfBranch(currentExportItem, token);

                                    if (token.IsCancellationRequested)
                                        break;

                                    // Settings are rebuilt for every report from the package's
                                    // current period and its other periods. The additional period
                                    // is included only when IsAdditionalPeriodNeeded is set;
                                    // otherwise that field is null.
                                    ExportToExcelSettings exportToExcelSettings = new ExportToExcelSettings
                                    {
                                        ExportFolder = exportFoledPath,
                                        RowsMaxCount = TreeViewTaxonomyBuilder.MaxCount,
                                        HierarchyLevelsMaxCount = maxLength,
                                        CurrentContextPeriod = Package.CurrentContextPeriod,
                                        OtherContextPeriods = Package.ContextPeriods,
                                        CurrentAdditionalContextPeriod = Package.IsAdditionalPeriodNeeded ? Package.CurrentAdditionalContextPeriod : null,
                                        ExportRoleNameMaxLength = ExportToExcelController.GetExportRoleNameMaxLength(),
                                        UseFormat = useFormat,
                                        OnReplaceForbiddenCharacters = FileOperations.ReplaceForbiddenCharactersInFilename
                                    };

                                    Logger.Log.Info($"{DateTime.Now.ToLongDateString()} {DateTime.Now.ToLongTimeString()} Начало запиcи в Excel отчета {currentExportItem.Name}");
                                    Stopwatch sw2 = Stopwatch.StartNew();
                                    // The controller is disposed at the end of each report,
                                    // including when a break leaves the loop from inside the using
                                    // block. In that case the timing log and the exportedCount
                                    // increment below are skipped.
                                    using (ExportToExcelController exportController = new ExportToExcelController(exportToExcelSettings))
                                    {
                                        // BeginExport's result replaces taskResult, so if the
                                        // start fails, that result is what the task returns after
                                        // the break.
                                        taskResult = exportController.BeginExport(currentExportItem.Name, token);
                                        if (taskResult.Result == ExportProcessResultType.Ok)
                                        {
                                            // The row is seeded with level 1 set to the root's
                                            // name. ProcessTreeForExport adds and removes deeper
                                            // levels around each child, so the same row object
                                            // describes the path to whichever node is being
                                            // written.
                                            ExportToExcelRow processedRow = new ExportToExcelRow(); // Аргумент рекурсивного метода.
                                            processedRow.HierarchyLevels.Add(1, currentExportItem.Name);
                                            taskResult = ProcessTreeForExport(currentExportItem, exportController, processedRow, levelCount: 1,
                                                token);
                                            // EndExport runs whenever BeginExport succeeded, even
                                            // if the walk was cancelled or failed, so the export
                                            // opened for this report is closed before its result
                                            // is inspected.
                                            exportController.EndExport();
                                            // RowIndexChanged from the walk counts as success and
                                            // is normalised to Ok. Any other result, such as
                                            // Cancel or Error, stops the export of the remaining
                                            // roots.
                                            if (taskResult.Result == ExportProcessResultType.Ok || taskResult.Result == ExportProcessResultType.RowIndexChanged)
                                            {
                                                taskResult.Result = ExportProcessResultType.Ok;
                                            }
                                            else
                                            {
                                                break;
                                            }
                                        }
                                        else
                                        {
                                            break;
                                        }
                                    }
                                    sw2.Stop();
                                    Logger.Log.Info($"{DateTime.Now.ToLongDateString()} {DateTime.Now.ToLongTimeString()} Окончание записи в Excel отчета {currentExportItem.Name}");
                                    Logger.Log.Info($"Длительность записи в Excel отчета {sw2.Elapsed.ToString()}. {currentExportItem.Name} ");

                                    // Counts only reports whose walk ended without stopping the
                                    // loop; filtered roots are not counted.
                                    exportedCount++;
                                }
                            }
                        }

                        sw.Stop();
                        Logger.Log.Info($"{DateTime.Now.ToLongDateString()} {DateTime.Now.ToLongTimeString()} Окончание выгрузки в MS Excel.");
                        Logger.Log.Info($"Полная длительность выгрузки в MS Excel: {sw.Elapsed.ToString()} ");

                        // Итоговый вывод сообщений о результатах выгрузки в Excel.
                        if (token.IsCancellationRequested)
                        {
                            // Cancellation takes priority over whatever result the last report
                            // produced.
                            taskResult.Result = ExportProcessResultType.Cancel;
                            taskResult.Message = "Выгрузка отменена.";
                        }
                        else
                        {
                            // Only an Ok outcome receives a summary message; a result that stopped
                            // the loop keeps the message set by the controller.
                            if (taskResult.Result == ExportProcessResultType.Ok)
                            {
                                // Zero happens when exportItems is empty or every root was
                                // filtered out.
                                if (exportedCount == 0)
                                {
                                    taskResult.Message = "Не выгружено ни одного отчета.";
                                }
                                else
                                {
                                    taskResult.Message = "Выгрузка завершена.";
                                }
                            }
                        }
                    }
                    else
                    {
                        taskResult.Result = ExportProcessResultType.Cancel;
                        taskResult.Message = "Отмена выгрузки";
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions from any step, including the controller and the tree walk, are
                    // logged and turned into an Error result. Its message is the enum name, an
                    // underscore and a fixed text pointing to the log, so the caller gets a result
                    // rather than a faulted task.
                    Logger.Log.Error($"Ошибка в процессе выполнения выгрузки в Excel: {ex.Message} {ex.Source}");
                    taskResult.Result = ExportProcessResultType.Error;
                    taskResult.Message = $"{ExportProcessResultType.Error.ToString()}_{"Произошла ошибка в процессе выполнения выгрузки в Excel. Детали в файле лога."}";
                }

                Logger.Log.Info($"RETURNING from {nameof(ProcessExportToExcel)}");
                return taskResult;
            });
        }

        /// <summary>
        /// Обходит пройденную узлами ветвь дерева и выгружает в Excel.
        /// </summary>
        private ExportProcessResult ProcessTreeForExport(TreeViewItem node,
            ExportToExcelController exportController, ExportToExcelRow targetExportedRow, int levelCount, CancellationToken token)
        {
            // Depth-first walk of one node's subtree: the node's own row is written first when it
            // is editable, then each child is visited with its name pushed at level levelCount + 1
            // of the shared row. Returns Ok; Cancel when the token is set; otherwise the first
            // child result that is neither Ok nor RowIndexChanged.
            ExportProcessResult taskResult = new ExportProcessResult()
            {
                Result = ExportProcessResultType.Ok
            };

            // A token cancelled on entry marks the result Cancel. This skips writing the row and
            // visiting the children, but the child reload below and the finally cleanup still run.
            if (token.IsCancellationRequested)
            {
                taskResult.Result = ExportProcessResultType.Cancel;
            }

            try
            {
                // Children are loaded on demand before the walk needs them. The finally block may
                // unload them again afterwards, so the whole tree does not have to stay loaded
                // during an export.
                if (node.IsNodeFilled == false)
                {
                    node.ReLoadChildrenNode(Builder, token);
                }


                // Only editable nodes produce rows; other nodes contribute only their names as
                // hierarchy levels for their descendants.
                if (node.IsEditable)
                {
                    if (taskResult.Result == ExportProcessResultType.Ok || taskResult.Result == ExportProcessResultType.RowIndexChanged)
                    {
                        if (exportController != null)
                        {
                            // Index is advanced before each write, so every written row is
                            // numbered one past the previous one in this report.
                            targetExportedRow.Index++;
                            targetExportedRow.Fact = node.Fact;

                            // The controller writes the row under the key opened by BeginExport.
                            // When it answers RowIndexChanged, the row's Index moves to the
                            // RowIndex it reports and later rows continue from there. For example,
                            // if Index was 5 and the controller reports 12, the next editable node
                            // is written at 13.
                            ExportProcessResult rowExportResult = exportController.ProcessExport(exportController.CurrentExportKey, targetExportedRow, token);
                            switch (rowExportResult.Result)
                            {
                                case ExportProcessResultType.Error:
                                    break;
                                case ExportProcessResultType.RowIndexChanged:
                                    targetExportedRow.Index = rowExportResult.RowIndex;
                                    rowExportResult.Result = ExportProcessResultType.Ok;
                                    break;
                                case ExportProcessResultType.Cancel:
                                    break;
                                case ExportProcessResultType.NotInProgress:
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                }

                if (node.Children != null)
                {
                    if (node.Children.Count > 0)
                    {
                        if (taskResult.Result == ExportProcessResultType.Ok || taskResult.Result == ExportProcessResultType.RowIndexChanged)
                        {
                            var count = node.Children.Count;
                            for (int i = 0; i < count; i++)
                            {
                                if (token.IsCancellationRequested)
                                {
                                    taskResult.Result = ExportProcessResultType.Cancel;
                                    break;
                                }
                                TreeViewItem item = node.Children[i];
                                int newLevelCount = levelCount + 1;
                                // The child's name is pushed at the next level before recursing
                                // and removed after the call returns, so siblings reuse the same
                                // key. Example: with root R, child A and grandchild B, the row
                                // holds 1 to R, 2 to A and 3 to B while B is written; once A
                                // returns, key 2 is free for A's next sibling.
                                targetExportedRow.HierarchyLevels.Add(newLevelCount, item.Name);
                                taskResult = ProcessTreeForExport(item, exportController, targetExportedRow, levelCount: levelCount + 1, token);
                                targetExportedRow.HierarchyLevels.Remove(newLevelCount);
                                // A child that ends with Cancel or Error stops the sibling loop,
                                // and its result is passed up so that every ancestor stops as
                                // well.
                                if (taskResult.Result != ExportProcessResultType.Ok && taskResult.Result != ExportProcessResultType.RowIndexChanged)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                // This cleanup also runs when an exception is on its way up to
                // ProcessExportToExcel, because there is no catch here. Children are unloaded only
                // for collapsed nodes that are not line items and whose axis name or namespace
                // differs from the parent's. A root without a parent is compared against null, so
                // it is unloaded unless its own axis values are null too.
                if (!node.IsExpanded)
                {
                    if (!node.IsLineItem)
                    {
                        if ((string.Equals(node.AxisName, node.Parent?.AxisName, StringComparison.Ordinal) == false)
                            || (string.Equals(node.AxisNamespace, node.Parent?.AxisNamespace, StringComparison.Ordinal) == false))
                        {
                            node.UnLoadChildrenNode();
                        }
                    }
                }
            }

            return taskResult;
        }
        #endregion

        #region Settings

        /// <summary>
        /// Shows the settings dialog modally over the active window and saves only when the user
        /// confirms. SettingsViewModel reports confirm or cancel through SuccessAction and
        /// RejectAction, which set DialogResult and close the window. Closing the window any other
        /// way makes ShowDialog return false, so nothing is saved. Any exception is shown to the
        /// user and logged instead of propagating.
        /// </summary>
        private void SetSettingsCommandExecute()
        {
            try
            {
                // Открываем окно настроек.
                var settingsViewModel = new SettingsViewModel(
                    new CommonSettings(new CustomSettingsController()));

                // Equal minimum and maximum sizes fix the window at 480 wide and 140 high;
                // SizeToContent works on the height only within those bounds.
                var window = new WindowWithButtonHelp
                {
                    ShowInTaskbar = true,
                    Topmost = false,
                    WindowState = WindowState.Normal,

                    MaxWidth = 480,
                    MinWidth = 480,
                    MinHeight = 140,
                    MaxHeight = 140,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    Content = new SettingsControl(settingsViewModel),
                    Title = "Установка настроек",
                    SizeToContent = SizeToContent.Height,
                };

                ((UserControl)window.Content).HorizontalAlignment = HorizontalAlignment.Stretch;
                ((UserControl)window.Content).VerticalAlignment = VerticalAlignment.Stretch;
                // The help box is parented to whichever window is active when the button is
                // clicked, or to none if no window is active.
                window.HelpAction = () =>
                {
                    System.Windows.MessageBox.Show(Application.Current.Windows
                                    .OfType<Window>().SingleOrDefault(x => x.IsActive),
                                    "Форма предназначена для установки настроек. Выполните установку настроек и нажните кнопку «Установить».",
                                    "Подсказка",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Information);
                };
                settingsViewModel.RejectAction = () =>
                {
                    window.DialogResult = false;
                    window.Close();
                };
                settingsViewModel.SuccessAction = () =>
                {
                    window.DialogResult = true;
                    window.Close();
                };

                // The owner is the active window at the time of opening, or null when no window is
                // active. SingleOrDefault throws if more than one window reports active, and the
                // catch below turns that into the error message.
                window.Owner = Application.Current.Windows
                                    .OfType<Window>()
                                    .SingleOrDefault(x => x.IsActive);
                var result = window.ShowDialog();

                if (result != null)
                {
                    if (result.Value == true)
                    {
                        // Save signals failure by returning false rather than throwing, so that
                        // case gets its own message.
                        if (!settingsViewModel.Settings.Save())
                        {
                            MessageBox.Show("Не удалось сохранить настройки.",
                                            "Ошибка",
                                            MessageBoxButton.OK,
                                            MessageBoxImage.Error);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("В процессе установки настроек произошла ошибка.",
                                "Ошибка",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
                Logger.Log.Error($"Ошибка в процессе устновки настроек: {ex.Message}");
            }
        }
        #endregion

        #region DeleteFileToPackage
        /// <summary>
        /// Asks for confirmation, then deletes the named file from the package folder and removes
        /// its entry from Package.Files. The disk deletion runs even when no entry with that name
        /// is listed, and the package is marked changed in both cases. An exception only clears the
        /// busy flag: no message is shown, and the list is unchanged if DelFile throws.
        /// </summary>
        private void DeleteFileToPackageCommandExecute(object param)
        {
            if (param is string paramStr)
            {
                if (Package?.Files != null)
                {
                    // Nothing happens for a non-string parameter, a missing package or file list,
                    // or a cancelled confirmation.
                    if (MessageBox.Show(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive),
                        "Вы уверены что хотите удалить прикрепленный файл?",
                        "Удаление прикрепленного файла",
                        MessageBoxButton.OKCancel,
                        MessageBoxImage.Warning) == MessageBoxResult.OK)
                    {
                        try
                        {
                            IsBusy = true;
                            BusyContent = "Идет удаление файла...";
                            string fileName = (string)param;
                            var itemForDelete = Package.Files.FirstOrDefault(x => x.Name == fileName);
                            // The file is removed from disk before its list entry, so a deletion
                            // that throws leaves the entry visible.
                            FileOperations.DelFile(Path.Combine(Package. PathForPackage, fileName));

                            if (itemForDelete != null)
                            {
                                Package.Files.Remove(itemForDelete);
                            }
                            Package.ChangesInPackageWereMade = true;
                            IsBusy = false;
                        }
                        catch (Exception) { IsBusy = false; }
                    }
                }
            }
        }
        #endregion

        #region DeletePeriodToPackage
        /// <summary>
        /// Deletes a period with both confirmation prompts shown.
        /// </summary>
        public void DeletePeriodToPackageCommandExecute(object param)
        {

            DeletePeriodToPackageWithMessageCommandExecute(param, false);
        }

        /// <summary>
        /// Deletes the period whose Name equals param. Passing isNotMessage as true skips both
        /// prompts and proceeds as if OK had been chosen. A name not found in ContextPeriods
        /// changes nothing. Exceptions are logged and clear the busy flag.
        /// </summary>
        public void DeletePeriodToPackageWithMessageCommandExecute(object param, bool isNotMessage)
        {
            if (param is string paramStr)
            {
                if (Package?.ContextPeriods != null)
                {
                    MessageBoxResult result = MessageBoxResult.OK;
                    if (!isNotMessage)
                    {

                        result = MessageBox.Show(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive),
                            "Вы уверены что хотите удалить период?",
                            "Удаление периода",
                            MessageBoxButton.OKCancel,
                            MessageBoxImage.Warning);
                    }

                    if (result == MessageBoxResult.OK)
                    {

                        try
                        {
                            IsBusy = true;
                            BusyContent = "Идет удаление периода...";
                            string period = (string)param;
                            var periodDel = Package.ContextPeriods.FirstOrDefault(x => x.Name == period);
                            if (periodDel != null)
                            {
                                // The remaining periods are needed to decide whether an instant
                                // fact on a boundary date also belongs to a neighbouring period.
                                var periodsWithoutCurrent = Package.GetPeriodsWithoutCurrent(periodDel);
                                // Duration facts match only when both their start and end dates
                                // equal the period's.
                                var factWithSamePeriod = Package.XBRLInstance.Facts.Where(f => f.Context.Period.StartDate == periodDel.StartDate && f.Context.Period.EndDate == periodDel.EndDate);
                                // Instant facts dated on the period's end, or on the day before
                                // its start, are candidates. A candidate is kept when a remaining
                                // period shares that instant (its start minus one day, or its end)
                                // and the matching CheckExistanceInTreeWithoutFlag call, whose
                                // last argument differs between the two cases, returns true.
                                // Example: deleting a period from day S to day E while another
                                // period starts on day E plus one keeps the instant fact at E if
                                // the first check returns true.
                                var instimeFacts = Package.XBRLInstance.Facts.Where(f => (f.Context.Period.Instant == periodDel.EndDate
                                                                                        || f.Context.Period.Instant == periodDel.StartDate.AddDays(-1))
                                                                                        && ((!Builder.CheckExistanceInTreeWithoutFlag(f, new List<string>(), f.Context.Scenario == null ? ContextElement.Segment : ContextElement.Scenario, false, true, true)
                                                                                            || periodsWithoutCurrent.FirstOrDefault(ff => ff.StartDate.AddDays(-1) == f.Context.Period.Instant) == null)
                                                                                            && (!Builder.CheckExistanceInTreeWithoutFlag(f, new List<string>(), f.Context.Scenario == null ? ContextElement.Segment : ContextElement.Scenario, false, true, false)
                                                                                            || periodsWithoutCurrent.FirstOrDefault(ff => ff.EndDate == f.Context.Period.Instant) == null)));


                                // Union drops facts matched by both queries, so each fact is
                                // deleted once. The list is built here because it is used both for
                                // the prompt check and for the deletion.
                                List<Fact> facts = factWithSamePeriod.Union(instimeFacts).ToList();
                                // The second prompt appears only when some fact has a non-empty
                                // value; facts without values are removed without asking.
                                if (facts.FirstOrDefault(f => !string.IsNullOrEmpty(f.Value)) != null)
                                {
                                    MessageBoxResult result2 = MessageBoxResult.OK;
                                    if (!isNotMessage)
                                    {
                                        result2 = MessageBox.Show(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive),
                                                                                                        "За удаляемый период присутствуют заполненные показатели. Данные будут удалены. Продолжить удаление?",
                                                                                                        "Удаление периода",
                                                                                                        MessageBoxButton.OKCancel,
                                                                                                        MessageBoxImage.Warning);
                                    }
                                    // Declining leaves everything untouched and clears the busy
                                    // flag before leaving.
                                    if (result2 != MessageBoxResult.OK)
                                    {
                                        IsBusy = false;
                                        return;
                                    }
                                }


                                // For every entry in Builder.Facts, the value stored under the
                                // period name is read before it is removed from PastValues, so
                                // that it can still be passed to DeleteFactValueObject.
                                foreach (var item in Builder.Facts)
                                {
                                    ValueClass value = item.Value.PastValues[periodDel.Name];
                                    item.Value.PastValues.Remove(periodDel.Name);
                                    Builder.DeleteFactValueObject(value, item.Value, periodDel.Name);
                                }

                                // Facts leave the instance first, then the period's column and
                                // then the period entry are removed, and finally the tree is
                                // flagged as changed.
                                InstanceCreator.DeleteFacts(Package.XBRLInstance, facts);
                                RemoveColumnForPeriod(periodDel);
                                Package.ContextPeriods.Remove(periodDel);
                                Package.ChangesInTreeWereMade = true;
                            }
                            IsBusy = false;
                        }
                        catch (Exception ex) { IsBusy = false; Welverio.CB.XBRL_Converter.Log.Logger.Log.Error("DeletePeriodToPackageWithMessageCommandExecute", ex); }
                    }
                }
            }

        }
        #endregion

        #region UpdateProgram

        /// <summary>
        /// Opens the update-settings dialog modally with no owner set. Both view-model actions only
        /// close the window, and this method does nothing after the dialog returns.
        /// </summary>
        private void UpdateProgramCommandExecute()
        {
            var window = new WindowWithButtonHelp
            {
                ShowInTaskbar = true,
                Topmost = false,
                WindowState = WindowState.Normal,
                Width = 500,
                Height = 265,
                MinWidth = 500,
                MinHeight = 265,
                MaxHeight = 265,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Content = new UpdateSettingsControl(),
                Title = "Обновление ПО \"Конвертер\"",
            };
            ((UserControl)window.Content).HorizontalAlignment = HorizontalAlignment.Stretch;
            ((UserControl)window.Content).VerticalAlignment = VerticalAlignment.Stretch;

            UpdateSettingsWindowViewModel updateSettingsWindowViewModel = new UpdateSettingsWindowViewModel();
            updateSettingsWindowViewModel.CancelAction = () =>
            {
                window.Close();
            };
            updateSettingsWindowViewModel.SaveAction = () =>
            {
                window.Close();
            };
            // The view model is attached as the window's DataContext rather than passed to the
            // control's constructor.
            window.DataContext = updateSettingsWindowViewModel;
            window.HelpAction = () =>
            {
                System.Windows.MessageBox.Show(Application.Current.Windows
                                                   .OfType<Window>().SingleOrDefault(x => x.IsActive),
                                               "Форма предназначена для управления загрузкой версий ПО и имеет 2 раздела:\r\n" +
                                               "1. Раздел «Обновление со специализированного сайта»\r\n" +
                                               "Для обновления со специализированного сайта следует указать адрес сайта и нажать кнопку «Обновить с сайта». " +
                                               "При наличии новой версии на указанном сайте осуществляется запуск процесса обновления версии ПО.\r\n" +
                                               "При включенном флаге «Автообновление» проверка наличия новой версии ПО осуществляется автоматически п" +
                                               "ри каждом запуске ПО «Конвертер». Если при проверке на специализированном сайте обнаружена новая версия " +
                                               "ПО, выводится запрос на обновление.\r\n" +
                                               "2. Раздел «Обновление с диска».\r\nДля обновления версии ПО с диска следует указать путь к архиву (только в формате zip) " +
                                               "и нажать кнопку «Обновить из архива».\r\n\r\n" +
                                               "Для сохранения настроек следует нажать кнопку «Сохранить». \r\n" +
                                               "Для закрытия окна без сохранения настроек следует нажать кнопку «Отмена».",
                                               "Подсказка",
                                               MessageBoxButton.OK,
                                               MessageBoxImage.Information);
            };
            window.ShowDialog();
        }
        #endregion

        #region HelpProgram

        /// <summary>
        /// Shows the about box as a non-resizable modal dialog over the active window.
        /// ShowInTaskbar is set twice, and the later false wins. The cast of the control's
        /// DataContext assumes InformationProgramControl sets it to the view model it was given;
        /// RejectAction then closes the window with DialogResult false. The value returned by
        /// ShowDialog is not used.
        /// </summary>
        private void HelpProgramCommandExecute()
        {
            var window = new Window
            {
                ShowInTaskbar = true,
                Topmost = false,
                WindowState = WindowState.Normal,
                Width = 320,
                Height = 300,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Content = new InformationProgramControl(new InformationProgramControlViewModel()),
                Title = "О программе",
                SizeToContent = SizeToContent.Height,
            };
            ((UserControl)window.Content).HorizontalAlignment = HorizontalAlignment.Stretch;
            ((UserControl)window.Content).VerticalAlignment = VerticalAlignment.Stretch;
            window.ResizeMode = ResizeMode.NoResize;
            window.ShowInTaskbar = false;
            ((InformationProgramControlViewModel)((UserControl)window.Content).DataContext).RejectAction = () =>
            {
                window.DialogResult = false;
                window.Close();
            };
            window.Owner = Application.Current.Windows
                .OfType<Window>()
                .SingleOrDefault(x => x.IsActive);
            var result = window.ShowDialog();
        }
        #endregion

        #region Taxonomy
        /// <summary>
        /// Загружена ли хоть одна таксономия (за период трех лет подряд до текущего)?
        /// </summary>
        public bool IsAnyTaxonomyLoaded()
        {
            // An empty version becomes -1 in IsTaxonomyLoaded, which matches a description of any
            // version.
            return IsTaxonomyLoaded("");
        }

        public bool IsPackageTaxonomyLoaded()
        {
            // Returns false when there is no package; otherwise Package.Version must be an integer
            // string, because IsTaxonomyLoaded parses it.
            return this.Package != null && IsTaxonomyLoaded(Package.Version);
        }


        /// <summary>
        /// Проверяет, загружена ли таксономия для указанной версии пакета отчетности.
        /// </summary>
        /// <param name="ver">Версия отчетного пакета.</param>
        private bool IsTaxonomyLoaded(string ver)
        {
            // Null or empty means any version (-1); any other value must parse as an integer, and
            // that parsing happens outside the try block.
            int iver = string.IsNullOrEmpty(ver) ? -1 : Int32.Parse(ver);

            bool result = false;
            // The descriptions are read from the application's exe configuration on every call
            // rather than cached.
            var exeConfiguration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

            try
            {
                // A version counts as loaded only if some description under
                // taxonomiesGroup/Taxonomies has a matching Version and has both IsLoaded and
                // Complete set. A missing section or any other error is swallowed and reported as
                // not loaded.
                result = ((TaxonomyDescriptionSection)exeConfiguration.GetSection("taxonomiesGroup/Taxonomies")).TaxonomyDescriptions.OfType<TaxonomyDescription>().ToList()
                .Find(e => ((iver < 0 || e.Version == iver)) && e.IsLoaded == true && e.Complete == true) != null;
            }
            catch { }

            return result;
        }

        #endregion
    }
}
