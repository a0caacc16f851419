/*
 * Covers several UI commands of the main view model: exporting the CSV log grid to an Excel file,
 * editing and deleting footnotes in the package's footnote link, opening a taxonomy-update dialog,
 * and comparing facts in the current XBRL instance with facts from earlier report files. The
 * comparison starts in PerformPeriodsComparison, which loads one instance per context period that
 * names a file and passes each one to ValidatePrevPeriodInstanceContextPeriod. That method fills
 * log column i+1 for period i, and column 0 holds the current report. During the run, each current
 * fact's ExternalObject holds a three-slot array of log rows that is reused across periods and
 * cleared afterwards. BusyContent is updated throughout to show progress.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Xml.Linq;
using Diwen.Xbrl;
using System.Data;
using CommonInfrastructure;

using GalaSoft.MvvmLight;
using Microsoft.Win32;
using Welverio.CB.XBRL_Converter.Xbrl_Handle;
using Welverio.CB.XBRL_Converter.Model;
using TaxonomyReader;
using TaxonomyReaderApp;
using Ionic.Zip;

using System.IO;
using System.Windows.Controls;

using System.Windows.Interop;
using Welverio.CB.XBRL_Converter.View;
using Welverio.CB.XBRL_Converter.Log;
using Telerik.Windows.Controls;

using System.Threading;
using System.ComponentModel;

using GalaSoft.MvvmLight.Threading;
using System.Collections.Generic;
using log4net.Appender;
using System.Runtime.Serialization.Json;

using System.Security.Cryptography;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Win32.SafeHandles;
using System.Security.Cryptography.X509Certificates;

using System.Xml.Serialization;

using Welverio.CB.XBRL_Converter;
using TreeViewItem = TaxonomyReaderApp.TreeViewItem;

namespace Welverio.CB.XBRL_Converter.ViewModel
{
    public sealed partial class MainViewModel : ViewModelBase, IMainViewModel
    {
        #region private void GrLogCsv_InExcel_Execute()
        /// <summary>
        /// Asks for a target path and writes the log grid to it as ExcelML, with column headers and
        /// footers but no group footers. If the dialog is cancelled, nothing happens.
        /// </summary>
        private void GrLogCsv_InExcel_Execute()
        {
            try
            {
                string defaultExt = "xls";
                // With defaultExt "xls" and the name "Excel", this produces "Excel files
                // (*.xls)|*.xls|All files (*.*)|*.*".
                string filter = string.Format("{1} files (*.{0})|*.{0}|All files (*.*)|*.*", defaultExt, "Excel");

                SaveFileDialog dialog = new SaveFileDialog();
                dialog.DefaultExt = defaultExt;
                dialog.Filter = filter;
                // FilterIndex is 1-based, so this preselects the Excel entry rather than "All
                // files".
                dialog.FilterIndex = 1;

                bool? dialogResult = dialog.ShowDialog();

                // ShowDialog returns a nullable bool, and only an explicit true (user pressed
                // Save) continues to the export.
                if ((dialogResult != null) && (bool)dialogResult)
                {
                    // The stream is opened here and handed to the grid's asynchronous export along
                    // with the final true argument, so this method does not dispose it itself.
                    Stream stream = dialog.OpenFile();
                    _grLogCsv.ExportAsync(stream, new GridViewExportOptions()
                    {
                        Format = ExportFormat.ExcelML,
                        ShowColumnHeaders = true,
                        ShowColumnFooters = true,
                        ShowGroupFooters = false
                    }, true);
                };
            }
            catch (IOException)
            {
                // Only IOException is handled, for example when the chosen file is locked by
                // another process; any other exception propagates to the caller.
                MessageBox.Show("Не могу произвести  запись в этот файл. Он захвачен другим процессом.", "Ошибка ввода-вывода", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }
        #endregion

        #region private void TestInExecute()

        /// <summary>
        /// Expands a fixed set of tree items (indices 3, 53 and 93) into view. The guard of more
        /// than 100 items ensures that every index used is within range.
        /// </summary>
        private void TestInExecute()
        {
            if (this.GridTreeView.Count > 100)
            {
                var list = new List<TreeViewItem> { GridTreeView[3], GridTreeView[53], GridTreeView[93], GridTreeView[93] };
                _radTreeListView.ExpandItemIntoView(list);
            }
        }
        #endregion

        #region private void FootNote_NewCommandExecute()
        /// <summary>
        /// Shows the footnote input panel without changing flEdit_FootNote, so a later Save adds a
        /// new footnote unless Edit set the flag. Close and Save both reset the flag.
        /// </summary>
        private void FootNote_NewCommandExecute()
        {
            AddFootNoteVisibility = Visibility.Visible;
        }
        #endregion

        #region private void FootNote_EditCommandExecute()
        /// <summary>
        /// Switches the shared input panel into edit mode by preloading the selected footnote's
        /// text and setting flEdit_FootNote. This expects a selected footnote, because its Value is
        /// read directly.
        /// </summary>
        private void FootNote_EditCommandExecute()
        {
            AddFootNoteVisibility = Visibility.Visible;
            AddFootNote_Text = this.AddFootNote_SelectedItem.Value;
            flEdit_FootNote = true;
        }
        #endregion

        #region private void FootNote_DeleteCommandExecute()
        private void FootNote_DeleteCommandExecute()
        {
            // The confirmation is owned by the currently active window. Any answer other than Yes
            // leaves the footnotes untouched.
            if (MessageBox.Show(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive), "Удаляю комментарий и все связи с элементами дерева. Продолжить?", "Удаление", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            if (AddFootNote_SelectedItem != null)
            {
                // This query is deferred. The loop below materialises it with ToList because arcs
                // are removed from the same collection while iterating.
                var footnoteArcs = Package.FootNoteLink.FootNoteArcs.Where(f => f.Footnote_label == AddFootNote_SelectedItem.Label);
                if (footnoteArcs.Any())
                {
                    // Collects the fact value objects whose LocatorId matches one of the
                    // footnote's locators. This is done before arcs and locators are removed, so
                    // their tooltips can still be found and blanked afterwards.
                    var listVal = AddFootNote_SelectedItem.Locs.Join(Builder.FactValueObjects, f1 => f1.Id, f2 => f2.Value.LocatorId, (f1, f2) => f2.Value).ToList();
                    foreach (var footnoteArc in footnoteArcs.ToList())
                    {
                        Package.FootNoteLink.FootNoteArcs.Remove(footnoteArc);
                        // Finds the locator that the removed arc pointed to, if any.
                        var lc = this.Package.FootNoteLink.Locators.FirstOrDefault(f => footnoteArc.LocObj != null && f.Id == footnoteArc.LocObj.Id);
                        // A locator is removed only when no remaining arc still refers to it,
                        // because one locator can be shared by arcs of several footnotes.
                        if (lc != null && this.Package.FootNoteLink.FootNoteArcs.FirstOrDefault(f => f.LocObj != null && f.LocObj.Id == lc.Id) == null)
                        {
                            this.Package.FootNoteLink.Locators.Remove(lc);
                            // Only the first value object bound to the removed locator is detached
                            // by clearing its LocObj.
                            var valClass = Builder.FactValueObjects.Select(kvp => kvp.Value).FirstOrDefault(f => f.LocObj != null && f.LocObj.Id == lc.Id);
                            if (valClass != null)
                            {
                                valClass.LocObj = null;
                            }
                        }
                    }
                    // Blanks the tooltip of every fact that was linked to the deleted footnote.
                    foreach (var valClass in listVal)
                    {
                        valClass.ToolTipText = "";
                    }
                }

                // The footnote is removed even when it had no arcs.
                Package.FootNoteLink.FootNotes.Remove(AddFootNote_SelectedItem);
            }
            // The package is marked as changed after any confirmed deletion, including when no
            // footnote was selected.
            Package.ChangesInTreeWereMade = true;
        }
        #endregion

        #region private void AddFootNote_CloseCommandExecute()
        private void AddFootNote_CloseCommandExecute()
        {
            // The entered text is kept, and only edit mode is dropped, so reopening through New
            // shows the old text.
            AddFootNoteVisibility = Visibility.Collapsed;
            flEdit_FootNote = false;
        }
        #endregion

        #region private void AddFootNote_SaveCommandExecute()
        private void AddFootNote_SaveCommandExecute()
        {
            // Without a loaded package, the panel is simply hidden, and the text and edit flag
            // stay as they were.
            if (this.Package == null) { AddFootNoteVisibility = Visibility.Collapsed; return; }

            // On the first save into an instance with no footnote link, the link is created and
            // ListFootNotes is repointed to its FootNotes, so the Add below targets the new
            // collection.
            if (this.Package.XBRLInstance.FootNoteLinkObj == null)
            {
                Package.XBRLInstance.FootNoteLinkObj = new FootNoteLink();
                Package.XBRLInstance.FootNoteLinkObj.Create();
                ListFootNotes = Package.XBRLInstance.FootNoteLinkObj.FootNotes;
            }
            // The update path needs both edit mode and a selection. If the selection was lost
            // while editing, the text is added as a new footnote instead.
            if (AddFootNote_SelectedItem != null && flEdit_FootNote)
            {
                AddFootNote_SelectedItem.Value = AddFootNote_Text;
                // As in Delete, facts linked through the footnote's locators have their tooltip
                // text blanked after the value changes.
                var listVal = AddFootNote_SelectedItem.Locs.Join(Builder.FactValueObjects, f1 => f1.Id, f2 => f2.Value.LocatorId, (f1, f2) => f2.Value).ToList();
                foreach (var valClass in listVal)
                {
                    valClass.ToolTipText = "";
                }
            }
            else
            {
                // Each new footnote gets a unique label made of "footnote_" followed by a new Guid
                // in its default hyphenated form.
                ListFootNotes.Add(
                    new FootNote
                    {
                        Value = AddFootNote_Text,
                        Label = "footnote_" + System.Guid.NewGuid(),
                        FootNoteLink = Package.FootNoteLink,
                    });
            }
            // Clears the input and leaves edit mode, so the next opening of the panel starts from
            // a blank new footnote.
            this.AddFootNote_Text = "";
            flEdit_FootNote = false;
            AddFootNoteVisibility = Visibility.Collapsed;
            Package.ChangesInTreeWereMade = true;
        }
        #endregion

        #region private void UpdateTaxonomiesCommandExecute()
        /// <summary>
        /// Hosts the taxonomy update control in a modal window that is centred on screen, fixed at
        /// 1050 wide, and between 450 and 600 high, sized to its content height. The controller's
        /// RejectAction and SuccessAction close the window with DialogResult false or true, and a
        /// help button shows usage instructions.
        /// </summary>
        private void UpdateTaxonomiesCommandExecute()
        {
            try
            {
                var taxonomyControl = new TaxonomyUpdateControl();
                var wnd = new WindowWithButtonHelp()
                {
                    ShowInTaskbar = true,
                    Topmost = false,
                    WindowState = System.Windows.WindowState.Normal,
                    Width = 1050,
                    Height = 450,
                    MinWidth = 1050,
                    MinHeight = 450,
                    MaxHeight = 600,
                    MaxWidth = 1050,
                    WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen,
                    Content = taxonomyControl,
                    Title = "Обновление таксономий XBRL",
                    SizeToContent = SizeToContent.Height
                };

                taxonomyControl.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
                taxonomyControl.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;

                //Событие на Отменить
                ((TaxonomyController)taxonomyControl.DataContext).RejectAction = new Action(() =>
                {
                    // Cancel is refused while the controller reports IsAdonerBusy, so an
                    // installation in progress cannot be abandoned from this button.
                    if (((TaxonomyController)taxonomyControl.DataContext).IsAdonerBusy)
                    {
                        MessageBox.Show(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive), "Дождитесь завершения или прервите процесс установки таксономии!", "Предупреждение", MessageBoxButton.OK, MessageBoxImage.Hand);
                        return;
                    }
                    // Setting DialogResult on a window shown with ShowDialog also ends the modal
                    // loop; the Close call follows it.
                    wnd.DialogResult = false;
                    wnd.Close();
                });

                //Событие на Закрыть - успех
                ((TaxonomyController)taxonomyControl.DataContext).SuccessAction = new Action(() =>
                {
                    wnd.DialogResult = true;
                    wnd.Close();
                });

                wnd.HelpAction = new Action(() =>
                   {
                       MessageBox.Show(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive), 
                                       "Форма предназначена для управления загрузкой таксономий и имеет 3 раздела:\r\n"
                                       + "1. Таблица «Список версий»\r\n"
                                       + "Отображает все доступные на сайте Банка России версии (только при наличии доступа к файлу «update.xml») и загруженные в ПО «Конвертер» таксономии.\r\n"
                                       + "2. Раздел «Загрузка со специализированного сайта»\r\n"
                                       + "Для обновления со специализированного сайта следует указать адрес сайта и нажать кнопку «Загрузить с сайта». "
                                       + "При этом осуществляется обновление списка версий таксономии, доступных на сайте Банка России, а также обновление признака актуальности и периода действия для таксономий, загруженных в ПО «Конвертер». "
                                       + "Для загрузки таксономии, ранее не загруженной в ПО «Конвертер», следует в таблице «Список таксономий» нажать кнопку «Загрузить» в соответствующей строке.\r\n"
                                       + "При включенном флаге «Автообновление» проверка и обновление признака актуальности и периода действия для таксономий, загруженных в ПО «Конвертер», а также проверка наличия новых версий осуществляются автоматически при каждом запуске ПО «Конвертер». Если при проверке обнаружено, что актуальная версия таксономии не загружена в ПО «Конвертер», выводится запрос на обновление.\r\n"
                                       + "3. Раздел «Загрузка с диска».\r\n"
                                       + "Для обновления с диска следует указать путь к архиву (только в формате zip) с таксономией и нажать кнопку «Загрузить архив».\r\n"
                                       + "Для сохранения настроек следует нажать кнопку «Сохранить».", "Подсказка", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                   });

                wnd.Owner = Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive);
                // The Closing handler applies the same busy check to the window's own close button
                // and to Close calls.
                wnd.Closing += TCW_Closing;

                // Blocks until the window closes through one of the actions above.
                wnd.ShowDialog();
            }
            catch (Exception ex)
            {
                // Any exception raised while building or running the dialog is shown with its full
                // text appended to the message.
                MessageBox.Show(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive), "Ошибка при обновлении таксономий xBRL." + ex, "Ошибка!", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }
        /// <summary>
        /// Walks from the sender window to its UserControl content and then to the controller in
        /// its DataContext. This relies on the window having been built as above, and it cancels
        /// closing while the controller is busy.
        /// </summary>
        private void TCW_Closing(object sender, CancelEventArgs e)
        {
            if (((TaxonomyController)((UserControl)((Window)sender).Content).DataContext).IsAdonerBusy)
            {
                e.Cancel = true;
            }
        }
        #endregion

        #region Сравнение с предыдущими отчётами

        /// <summary>
        /// Возвращает дату для сохранения данных в секции package 
        /// </summary>
        /// <param name="p">Период из факта</param>
        /// <param name="IsMayBeStart">Признак, что можно попытаться получить начальную дату периода из факта для сравнения по прошлому периоду</param>
        /// <param name="_package">Ссылка на модель пакета</param>
        private static string GetDatePackageForKey(Period p, bool IsMayBeStart, PackageModel _package)
        {
            // The opening-balance check runs only when the caller allows it. An instant on the day
            // before the current period's start gets that day as the key suffix.
            if (IsMayBeStart)
            {
                if (p.Instant == _package.CurrentContextPeriod.StartDate.AddDays(-1))
                {
                    // The suffix is a colon followed by day, month and four-digit year with no
                    // separators, which gives nine characters in total.
                    return ":" + _package.CurrentContextPeriod.StartDate.AddDays(-1).ToString("ddMMyyyy");
                }
            }
            // An instant at the current period's end gets the end date as the suffix.
            if (p.Instant == _package.CurrentContextPeriod.EndDate)
            {
                return ":" + _package.CurrentContextPeriod.EndDate.ToString("ddMMyyyy");
            }
            // A duration that exactly matches the current period needs no suffix.
            if (p.StartDate == _package.CurrentContextPeriod.StartDate && p.EndDate == _package.CurrentContextPeriod.EndDate)
            {
                return "";
            }
            // The same three tests are repeated against each listed context period. A match still
            // returns a suffix built from the current period's dates, not from that context
            // period's dates.
            foreach (var cp in _package.ContextPeriods)
            {
                if (IsMayBeStart)
                {
                    if (p.Instant == cp.StartDate.AddDays(-1))
                    {
                        return ":" + _package.CurrentContextPeriod.StartDate.AddDays(-1).ToString("ddMMyyyy");
                    }
                }
                if (p.Instant == cp.EndDate)
                {
                    return ":" + _package.CurrentContextPeriod.EndDate.ToString("ddMMyyyy");
                }
                if (p.StartDate == cp.StartDate && p.EndDate == cp.EndDate)
                {
                    return "";
                }
            }
            // Facts matching none of the periods also get an empty suffix.
            return "";
        }
        public void ProcessFactToTreeViewItemLink(TreeViewItem item)
        {
            // Delegates to the tree list view to expand and scroll to the given item, passing
            // CurrentTreeViewItem as well.
            _radTreeListView.ExpandItemIntoView(item, CurrentTreeViewItem);
        }

        /// <summary>
        /// Compares one earlier report with the current instance for a single period and writes the
        /// earlier values into column periodIndex of the log. A first pass handles current facts; a
        /// second pass handles earlier facts left without a counterpart. If cancellation is
        /// requested, the method returns quietly with a partial log. Any failure is rethrown,
        /// wrapped with the period's file name.
        /// </summary>
        private void ValidatePrevPeriodInstanceContextPeriod(ContextPeriod period, Instance oldInstance, LogFactsComparisonLog log, int periodIndex, CancellationToken token)
        {
            log.Periods[periodIndex].Label = period.Name;

            int current = 0;
            try
            {
                // Captures the status text present on entry, so each progress line below is
                // appended to it instead of accumulating.
                string message = BusyContent + "\r\n";

                // Opening balances are reported as instants on the day before the period starts,
                // so this is the instant date matched for period-start facts.
                DateTime periodStartDate = period.StartDate.AddDays(-1);

                if (token.IsCancellationRequested) return;
                BusyContent = message + "Получение фактов из текущего отчёта..";
                // The && operators bind tighter than ||, so a fact qualifies in three ways: its
                // duration equals the period; it is an instant on the day before the start and
                // passes the tree check with last flag true; or it is an instant at period end and
                // passes the check with last flag false. The query is deferred, so Count and
                // foreach each evaluate it again.
                var currentfacts = Package.XBRLInstance.Facts.Where(f =>
                                                                    f.Context.Period.StartDate == period.StartDate && f.Context.Period.EndDate == period.EndDate
                                                                    ||
                                                                    f.Context.Period.Instant != DateTime.MinValue &&
                                                                    Builder.CheckExistanceInTreeWithoutFlag(f, new System.Collections.Generic.List<string>(),
                                                                                             f.Context.Scenario == null ? ContextElement.Segment : ContextElement.Scenario, false, true, true)
                                                                    &&
                                                                    f.Context.Period.Instant == periodStartDate
                                                                    ||
                                                                    f.Context.Period.Instant != DateTime.MinValue &&
                                                                    Builder.CheckExistanceInTreeWithoutFlag(f, new System.Collections.Generic.List<string>(),
                                                                                             f.Context.Scenario == null ? ContextElement.Segment : ContextElement.Scenario, false, true, false)
                                                                    &&
                                                                    f.Context.Period.Instant == period.EndDate);


                if (token.IsCancellationRequested) return;
                BusyContent = message + "Получение фактов из предыдущего отчёта..";
                // The same filter is applied to the earlier instance. oldfacts is deferred too,
                // and it is re-evaluated by every FirstOrDefault and by the second loop.
                var oldfacts = oldInstance.Facts.Where(f =>
                                                                    f.Context.Period.StartDate == period.StartDate && f.Context.Period.EndDate == period.EndDate
                                                                    ||
                                                                    f.Context.Period.Instant != DateTime.MinValue &&
                                                                    Builder.CheckExistanceInTreeWithoutFlag(f, new System.Collections.Generic.List<string>(),
                                                                                             f.Context.Scenario == null ? ContextElement.Segment : ContextElement.Scenario, false, true, true)
                                                                    &&
                                                                    f.Context.Period.Instant == periodStartDate
                                                                    ||
                                                                    f.Context.Period.Instant != DateTime.MinValue &&
                                                                    Builder.CheckExistanceInTreeWithoutFlag(f, new System.Collections.Generic.List<string>(),
                                                                                             f.Context.Scenario == null ? ContextElement.Segment : ContextElement.Scenario, false, true, false)
                                                                    &&
                                                                    f.Context.Period.Instant == period.EndDate);
                int processedCount = 0;
                int counter = currentfacts.Count();
                string count = counter.ToString();

                foreach (var currentFact in currentfacts)
                {
                    if (token.IsCancellationRequested) return;
                    current++;

                    BusyContent = message + "Cравнение найденных фактов (" + current + "/" + count + ")..";

                    // Two facts correspond when both the metric and the full context compare
                    // equal.
                    Fact oldFact = oldfacts.FirstOrDefault(f1 => f1.Metric == currentFact.Metric && f1.Context.Equals(currentFact.Context));
                    // A log row is needed when the values differ, or when the earlier report lacks
                    // the fact and the current value is not empty. Facts that match with equal
                    // values are only marked processed, and a missing earlier fact with an empty
                    // current value is ignored.
                    if (oldFact != null && oldFact.Value != currentFact.Value || oldFact == null && !String.IsNullOrEmpty(currentFact.Value))
                    {
                        string role; int periodType;

                        // periodType indexes the fact's three-slot array: 1 for a period-start
                        // instant, 2 for a period-end instant, 0 for a duration. An instant that
                        // is one period's end and another period's start therefore gets separate
                        // rows under the two label roles.
                        if (currentFact.Context.Period.Instant == periodStartDate)
                        {
                            role = "http://www.xbrl.org/2003/role/periodStartLabel"; periodType = 1;
                        }
                        else if (currentFact.Context.Period.Instant == period.EndDate)
                        {
                            role = "http://www.xbrl.org/2003/role/periodEndLabel"; periodType = 2;
                        }
                        else
                        {
                            role = "http://www.xbrl.org/2003/role/label"; periodType = 0;
                        };

                        LogFactsComparisonResult logItem = null;
                        // The array lives on the current fact across every period compared in one
                        // run. A fact that differs in periods 1 and 2 therefore reuses one row and
                        // fills both columns.
                        if (currentFact.ExternalObject == null)
                            currentFact.ExternalObject = new LogFactsComparisonResult[3];
                        if (((LogFactsComparisonResult[])currentFact.ExternalObject)[periodType] != null)
                        {
                            logItem = ((LogFactsComparisonResult[])currentFact.ExternalObject)[periodType];
                        }
                        else
                        {
                            // A new row takes column 0 from the current fact and is registered
                            // both in the log and in the fact's slot.
                            logItem = new LogFactsComparisonResult(log.PeriodsCount, currentFact, Package.XBRLInstance.Namespaces, currentFact) { LabelRole = role };
                            logItem.Value[0].LoadData(currentFact);
                            log.Add(logItem);
                            ((LogFactsComparisonResult[])currentFact.ExternalObject)[periodType] = logItem;
                        };
                        // The earlier value goes into this period's column. oldFact may be null
                        // here when the earlier report has no such fact.
                        logItem.Value[periodIndex].LoadData(oldFact);
                        if (oldFact != null)
                        {
                            oldFact.flagProcessed = true;
                            // processedCount counts only earlier facts attached to a row. It sets
                            // the progress total of the second pass.
                            processedCount++;
                        }
                    }
                    else if (oldFact != null)
                    {
                        oldFact.flagProcessed = true;
                    };
                    
                };

                // The total is the number of earlier facts that passed the filter minus those
                // attached to rows in the first pass.
                counter = oldfacts.Count() - processedCount;
                count = counter.ToString();

                current = 0;

                // Earlier facts still unflagged have no counterpart in the current report and must
                // be logged as absent.
                foreach (var oldFact in oldfacts)
                {
                    if (!oldFact.flagProcessed)
                    {
                        if (token.IsCancellationRequested) return;

                        current++;

                        BusyContent = message + ": сопоставляем факты из предыдущих отчётов (" + current + "/" + count + ")..";

                        // An existing row for this absent fact is reused when the log already has
                        // one, so one fact missing from several earlier reports shares a single
                        // row.
                        LogFactsComparisonResult logItem = log.FindAbsentFact(oldFact);
                        if (logItem == null)
                        {
                            string role;

                            if (oldFact.Context.Period.Instant == periodStartDate)
                            {
                                role = "http://www.xbrl.org/2003/role/periodStartLabel";
                            }
                            else if (oldFact.Context.Period.Instant == period.EndDate)
                            {
                                role = "http://www.xbrl.org/2003/role/periodEndLabel";
                            }
                            else
                            {
                                role = "http://www.xbrl.org/2003/role/label";
                            }
                            // A new absent row uses the earlier instance's namespaces. Column 0 is
                            // not loaded because the current report has no value.
                            logItem = new LogFactsComparisonResult(log.PeriodsCount, oldFact, oldInstance.Namespaces, oldFact) { LabelRole = role };
                            log.Add(logItem);
                        };
                        logItem.Value[periodIndex].LoadData(oldFact);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Ошибка сравнения показателей текущего отчёта с отчётом из файла \"" + period.XbrlFileName + "\"", ex);
            };
        }

        /// <summary>
        /// Loads an earlier instance for each context period that names a file, runs the per-period
        /// comparison, and converts the log to a DataTable. Results come back through out
        /// parameters: userLog stays null on cancellation or when the log is empty, raisedException
        /// holds the first comparison failure, and absentFiles lists every file that could not be
        /// opened.
        /// </summary>
        private void PerformPeriodsComparison(LogFactsComparisonLog log, out DataTable userLog, out Exception raisedException, out string absentFiles, CancellationToken token)
        {
            raisedException = null;
            userLog = null;
            absentFiles = "";
            // These two lists stay index-aligned: instances[i] was read from contextPeriods[i]'s
            // file.
            List<Instance> instances = new List<Instance>();
            List<ContextPeriod> contextPeriods = new List<ContextPeriod>();

            for (int i = 0; i < Package.ContextPeriods.Count; i++)
            {
                try
                {
                    if (token.IsCancellationRequested) break;
                    BusyContent = "Загрузка предыдущего отчёта (" + (i + 1) + " из " + Package.ContextPeriods.Count + ")";
                    // Periods without a file name are skipped silently. If loading throws, neither
                    // list is appended, which keeps the two lists aligned.
                    if (!string.IsNullOrEmpty(Package.ContextPeriods[i].XbrlFileName))
                    {
                        instances.Add(Diwen.Xbrl.Instance.FromFile(Package.ContextPeriods[i].XbrlFileName, false));
                        contextPeriods.Add(Package.ContextPeriods[i]);
                    }
                }
                catch (Exception ex)
                {
                    // A failed load is recorded in absentFiles and in the application log, and
                    // loading continues with the next period.
                    string error = Package.ContextPeriods[i].Name + ": невозможно открыть файл \"" + Package.ContextPeriods[i].XbrlFileName + "\" (файл не существует или некорректный формат)\r\n";
                    absentFiles += error;
                    Welverio.CB.XBRL_Converter.Log.Logger.Log.Error(error, ex);
                }
            }
            if (0 < contextPeriods.Count)
            {
                try
                {
                    // Column 0 of the log holds the current report and is labelled with the
                    // current period header.
                    log.Periods[0].Label = Package.HeaderForCurrentPeriod;
                    for (int i = 0; i < contextPeriods.Count; i++)
                    {
                        if (token.IsCancellationRequested) break;
                        BusyContent = "Сравнение с предыдущим отчётом (" + (i + 1) + " из " + Package.ContextPeriods.Count + ")";
                        // Earlier reports occupy columns 1 onward in load order, so period i
                        // writes to column i + 1.
                        ValidatePrevPeriodInstanceContextPeriod(contextPeriods[i], instances[i], log, i + 1, token);
                    }
                }
                catch (Exception ex)
                {
                    // One failing period stops the remaining comparisons, but the rows gathered so
                    // far are still converted below.
                    raisedException = ex;
                }
                if (!token.IsCancellationRequested)
                {
                    BusyContent = "Формирование журнала..";
                    // An empty log leaves userLog null rather than producing an empty table.
                    if (0 < log.Count)
                        userLog = log.ConvertToDataTable(Builder);
                }
                BusyContent = "Удаление временных структур..";
                // Removes the per-fact row arrays so that the next comparison starts with fresh
                // arrays. Otherwise, the reuse check in the per-period method would pick up stale
                // rows.
                foreach (Fact f in Package.XBRLInstance.Facts)
                {
                    f.ExternalObject = null;
                }
                instances = null;
            }
            else
            {
                // When no earlier report could be loaded, the collected file errors become the
                // exception message. The message is empty if no period named a file.
                raisedException = new Exception(absentFiles);
            };
        }
        #endregion

        #region Methods

        /// <summary>
        /// Естественно вывод информации для Adorner
        /// </summary>
        /// <param name="message"></param>
        private void OperationStartHandler(string message)
        {
            // Used as a start-of-operation callback, replacing the busy indicator's text with the
            // given message.
            BusyContent = message;
        }
        #endregion
    }
}
