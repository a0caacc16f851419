/*
 * Handles keyboard, mouse and text input for numeric editors, window hotkeys, and the grid columns
 * that show past reporting periods. Input handlers filter or swallow events before the controls
 * act on them. Esc cancels running background work through its CancellationTokenSource after the
 * user confirms. For past periods, the add/edit dialog reports back through callbacks that update
 * Builder facts and the columns of _radTreeListView. Each ContextPeriod's Index must match its
 * column position in the grid, so removing a column shifts the Index of every later period down by
 * one.
 */
using Extended.Windows.Controls;
using Microsoft.Win32;
using Welverio.CB.XBRL_Converter.Helpers;
using Welverio.CB.XBRL_Converter.Log;
using Welverio.CB.XBRL_Converter.Model;
using Welverio.CB.XBRL_Converter.View;
using Welverio.CB.XBRL_Converter.Xbrl_Handle;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using GridViewColumn = Telerik.Windows.Controls.GridViewColumn;
using CommonServiceLocator;
using GalaSoft.MvvmLight.Ioc;
using log4net;
using GalaSoft.MvvmLight.Messaging;
using System.Windows.Controls;
using GalaSoft.MvvmLight.CommandWpf;
using Diwen.Xbrl;
using CommonInfrastructure;
using WMM.Tapioca;

namespace Welverio.CB.XBRL_Converter.ViewModel
{
    public sealed partial class MainViewModel : GalaSoft.MvvmLight.ViewModelBase, IMainViewModel
    {
        /// <summary>
        /// Для команды проверки значения точности на неотрицательность (чтобы не срабатывало несколько раз)
        /// </summary>
        /// <param name="data"></param>
        private void PrecisionValidateCommandExecute(KeyboardFocusChangedEventArgs data)
        {
            // Only acts when the focus change came from a RadNumericUpDown and focus is leaving
            // its inner TextBox; any other control passes through.
            if (data.Source is RadNumericUpDown upDown)
            {
                var precisionValue = -1D;
                // On a parse failure TryParse sets precisionValue to 0, so the -1 start value
                // never survives: text that can't be parsed is not treated as negative.
                Double.TryParse(upDown.ContentText, out precisionValue);
                if (precisionValue < 0 && data.OriginalSource is TextBox textBox)
                {
                    data.Handled = true;
                    // Focus changes can fire in quick bursts, so the message and the reset to "0"
                    // only happen if more than 500 ms have passed since the last check. For
                    // example, two events 100 ms apart show the message once.
                    if ((DateTime.Now - _lastCheckTime).TotalMilliseconds > 500)
                    {
                        MessageBox.Show("Значение точности не может быть отрицательным!", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
                        textBox.Text = "0";
                    }
                    //Потому что само number box ещё не обновлено, и у него предыдущее значение
                    var ctrlCell = upDown.GetVisualParent<GridViewCell>();
                    // Simulates a real mouse click at the centre of the enclosing grid cell, in
                    // screen coordinates. For example, a cell whose top-left is at (200,300) and
                    // which is 150×24 gets clicked at (275,312).
                    var p = ctrlCell.PointToScreen(new Point(0, 0));
                    p.X += ctrlCell.ActualWidth / 2;
                    p.Y += ctrlCell.ActualHeight / 2;
                    MouseControlHelper.LeftMouseClick((int)p.X, (int)p.Y);
                    // The timestamp is updated on every negative value, even when the message was
                    // skipped, so a steady run of events keeps the message suppressed.
                    _lastCheckTime = DateTime.Now;
                    // Focus goes back to the inner TextBox after the simulated click so the user
                    // can keep editing.
                    Keyboard.Focus(textBox);
                }
            }
        }


        /// <summary>
        /// Обработка нажатия PreviewTextInput "-" для RadNumericUpDown точности
        /// </summary>
        /// <param name="e"></param>
        private void RadNumericUpDown_PreviewTextInput_ForPrecision_Execute(TextCompositionEventArgs e)
        {
            // Warns when a minus sign is typed. The minus sign is then still blocked by the digit
            // check below, because "-" is not part of that string.
            if ("-".IndexOf(e.Text) >= 0)
            {
                MessageBox.Show("Значение точности не может быть отрицательным!", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            // Text passes only if it appears inside "1234567890.", so single digits and the
            // decimal point get through and letters or signs are cancelled.
            if ("1234567890.".IndexOf(e.Text) < 0)
            {
                e.Handled = true;
                return;
            }
        }


        /// <summary>
        /// Stops arrow-key and page-key presses so the value can't be stepped from the keyboard
        /// (Key.Next is PageDown, Key.Prior is PageUp).
        /// </summary>
        private void RadNumericUpDown_PreviewKeyDown_Execute(KeyEventArgs e)
        {
            if (e.Key == Key.Up || e.Key == Key.Down || e.Key == Key.Next || e.Key == Key.Prior)
            {
                e.Handled = true;
                return;
            }
        }
        private void RadNumericUpDown_PreviewMouseWheel_Execute(MouseWheelEventArgs e)
        {
            // Marks the wheel event as handled so the editor does not change its value when
            // scrolled over.
            e.Handled = true;
            // Builds a fresh MouseWheelEvent with the same device, time and delta and raises it on
            // the parent of the source control, so scrolling reaches the surrounding container.
            var eventArg = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            {
                RoutedEvent = UIElement.MouseWheelEvent
            };
            eventArg.Source = e.Source;
            (((Control)e.Source).Parent as UIElement).RaiseEvent(eventArg);
        }


        /// <summary>
        /// Обработка нажатий PreviewKeyDown для главного окна (горячие клавиши)
        /// </summary>
        /// <param name="e"></param>
        private void PreviewKeyDown_WindowExecute(KeyEventArgs e)
        {
            //Поиск
            if (e.Key == Key.F && Keyboard.IsKeyDown(Key.LeftCtrl))
            {
                // Only the left Ctrl key is checked, so right Ctrl+F does not open search.
                FindOpenExecute();
            }
            //Отменить загрузку ветки по клавише Esc
            if (e.Key == Key.Escape)
            {
                //Была ли открыта ветка дерева при дабл клике асинхронно (иногда мы не можем сразу закрыть асинхронный запрос, а только после полного завершения)
                if (IsBranchOpeningAsync || IsBranchWithTypedMembersOpeningAsync)
                {
                    // Each kind of running operation below is checked on its own, so one Esc can
                    // bring up several confirmations in turn. Each dialog is owned by the active
                    // window, or by none if no window is active.
                    if (MessageBox.Show(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive), "Вы уверены ,что хотите прервать загрузку ветки?", "Загрузка ветки", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        if (IsBranchOpeningAsync)
                        {
                            // Cancellation only signals the token; the branch-loading code must
                            // notice it, and the operation may finish before that happens.
                            TokenSourceForBranch.Cancel();
                        }
                        if (IsBranchWithTypedMembersOpeningAsync)
                        {
                            TokenSourceForAddMembers.Cancel();
                        }
                    }
                }
                //Осуществляется ли установка фильтра по фактическим данным в данный момент
                if (IsSetFilterForFactData)
                {
                    if (MessageBox.Show(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive), "Вы уверены, что хотите прервать установку фильтра по фактическим данным?", "Установка фильтра по фактическим данным", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        // The flag is checked again because the operation may have ended while the
                        // confirmation dialog was open.
                        if (IsSetFilterForFactData)
                        {
                            TokenSourceForSetFilterForFactData.Cancel();
                        }
                    }
                }
                //Идет ли сейчас поиск
                if (IsSearchGoing || GetIsBranchOpeningWhileSearchAsync())
                {
                    if (MessageBox.Show(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive), "Вы уверены ,что хотите прервать поиск?", "Поиск", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        // The search and the branch opening done for the search are cancelled
                        // separately; either or both may be running.
                        if (GetIsBranchOpeningWhileSearchAsync())
                        {
                            TokenSourceForBranchWhileSearch.Cancel();
                        }
                        if (IsSearchGoing)
                        {
                            TokenSourceForSearch.Cancel();
                        }
                    }
                }
                //Был ли создан запрос на выполнение какой-либо асинхронной операции, в том числе и вызова какой-либо функции
                if (CurentAsyncOperationCancellationTokenSource != null && CurentAsyncOperationCancellationTokenSource.IsCancellationRequested == false)
                {
                    // Title and text come from the operation that set up this token source. Once
                    // it is cancelled, IsCancellationRequested stops this prompt from showing
                    // again on another Esc.
                    if (MessageBox.Show(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive), CurrentAsyncOperationAbortConfirmationMessage, CurrentAsyncOperation, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        if (CurentAsyncOperationCancellationTokenSource != null && IsBusy == true)
                        {
                            // The note is appended to the busy text so the user can see a
                            // cancellation is pending while the operation winds down.
                            BusyContent += "\r\n(отмена операции)";
                            CurentAsyncOperationCancellationTokenSource.Cancel();
                        }
                    }
                }
                //Идет ли сейчас сохранение в Excel
                if (IsExportGoing && TokenSourceForExportToExcel != null && TokenSourceForExportToExcel.IsCancellationRequested == false)
                {
                    if (MessageBox.Show(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive), "Вы уверены, что хотите прервать выгрузку в Excel?", "Выгрузка", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        //во время загрузки выгрузки в эксель было решено делать так, что одоновременно может быть только один асинхронный вызов
                        if (TokenSourceForExportToExcel != null && TokenSourceForExportToExcel.IsCancellationRequested == false && IsBusy == true)
                        {
                            BusyContent += "\r\n(отмена операции)";
                            TokenSourceForExportToExcel.Cancel();
                        }
                    }
                }
            }
        }




        private void EditPeriodToPackageCommandExecute(object param)
        {
            // Edit and add share one routine; the flag decides whether param names an existing
            // period or a new one is created.
            AddEditPeriodToPackageCommandExecute(param, false);
        }


        private void AddPeriodToPackageCommandExecute(object param)
        {
            AddEditPeriodToPackageCommandExecute(param, true);
        }


        private void AddEditPeriodToPackageCommandExecute(object param, bool isNew)
        {
            try
            {
                ContextPeriod periodEdit = null;
                ContextPeriod periodOld = null;
                if (!isNew)
                {
                    // In edit mode param must be the period name; the first period in
                    // ContextPeriods with that name is edited.
                    string period = (string)param;
                    periodEdit = Package.ContextPeriods.FirstOrDefault(x => x.Name == period);
                    if (periodEdit == null)
                    {
                        MessageBox.Show(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive), "Не выбран период для редактирования", "Ошибка!", MessageBoxButton.OK, MessageBoxImage.Hand);
                        return;
                    }
                    // Copies the period's fields before the dialog opens. periodEdit itself is
                    // passed to the dialog's view model, and after success the copy is compared
                    // with it to detect changes to the name or dates.
                    periodOld = new ContextPeriod()
                    {
                        Name = periodEdit.Name,
                        StartDate = periodEdit.StartDate,
                        EndDate = periodEdit.EndDate,
                        XbrlFileName = periodEdit.XbrlFileName
                    };
                }
                var ow = new WindowWithButtonHelp()
                {
                    ShowInTaskbar = true,
                    Topmost = false,
                    WindowState = WindowState.Normal,
                    MinHeight = 210,
                    Width = 400,
                    MinWidth = 400,
                    MaxHeight = 210,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    Content = new PackagePeriodControl(new PackagePeriodControlViewModel(isNew, periodEdit)),
                    Title = isNew ? "Добавление периода" : "Редактирование периода",
                    SizeToContent = SizeToContent.Height
                };
                ((UserControl)ow.Content).HorizontalAlignment = HorizontalAlignment.Stretch;
                ((UserControl)ow.Content).VerticalAlignment = VerticalAlignment.Stretch;
                ((PackagePeriodControlViewModel)((UserControl)ow.Content).DataContext).RejectAction = () =>
                {
                    // Cancelling closes the dialog with DialogResult false, so the follow-up block
                    // after ShowDialog does not run.
                    ow.DialogResult = false;
                    ow.Close();
                };
                ((PackagePeriodControlViewModel)((UserControl)ow.Content).DataContext).SuccessAction =
                    (ContextPeriod period) =>
                {
                    // Runs while the dialog is still modal, so the column work below finishes
                    // before ShowDialog returns.
                    ow.DialogResult = true;
                    ow.Close();
                    if (isNew)
                    {
                        // A new period first gets its facts from Builder, then a grid column bound
                        // to that period by name.
                        Builder.AddFactsForPastPeriod(period);
                        AddColumnForPastPeriod(_radTreeListView, period);
                    }
                    else if (periodOld != null && periodEdit != null)
                    {
                        // XbrlFileName is copied but not compared here; the column is rebuilt only
                        // when the name or a date changed.
                        if (periodOld.Name != periodEdit.Name || periodOld.StartDate != periodEdit.StartDate || periodOld.EndDate != periodEdit.EndDate)
                        {
                            EditNameColumnForPastPeriod(_radTreeListView, periodOld, periodEdit);
                        }
                    }
                    Package.ChangesInTreeWereMade = true;
                };
                ow.HelpAction = () =>
                {
                    MessageBox.Show(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive), "Форма предназначена для добавления предыдущего периода к открытому в текущий момент пакету.\r\nДля добавления периода следует указать наименование предыдущего периода, даты его начала и окончания, а также указать путь к файлу, содержащему данные отчетности за указанный период.\r\n", "Подсказка", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                };



                // Ownership keeps the dialog tied to whichever window is active; if none is
                // active, Owner stays null.
                ow.Owner = Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive);
                //Приходит, если мы редактировали что-то на форме
                if (ow.ShowDialog() == true)
                {
                    //Нужно убирать развернутые пункты, чтобы не вылетала ошибка
                    if (!isNew)
                    {
                        // After an edit, nodes are collapsed and the cached facts are cleared. The
                        // rename in SuccessAction has already used Builder.Facts before this
                        // point.
                        CollapseAllNodes();
                        Builder.Facts.Clear();
                        Builder.FactValueObjects.Clear();
                    }
                    Package.ChangesInTreeWereMade = true;
                    Package.ChangesInPackageWereMade = true;
                }
            }
            catch (Exception e)
            {               
                // Any failure in building or handling the dialog, in either mode, is shown with
                // this one message and logged.
                MessageBox.Show(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive), "Ошибка при добавлении нового периода.", "Ошибка!", MessageBoxButton.OK, MessageBoxImage.Hand);
                Logger.Log.Error("Ошибка при добавлении нового периода.", e);
            }
        }


        /// <summary>
        /// Метод отвечает на событие изменения текста в TextBox, в котором число должно быть вещественным
        /// </summary>
        private void TextBox_PreviewTextChanged_Execute(PreviewTextChangedEventArgs e)
        {
            if (!String.IsNullOrEmpty(e.Text))
            {
                double val;
                // Uses invariant culture with only a decimal point and a leading sign allowed. So
                // "-1.5" passes, "1,5" is rejected, and a lone "-" is let through so a negative
                // number can be started. Empty text is never blocked.
                if (!Double.TryParse(e.Text, NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out val) && e.Text != "-")
                {
                    e.Handled = true;
                }
            }
        }


        /// <summary>
        /// C PreviewTextBox были такие проблемы, что при нажатии "-" возвращалось пустое значение, а Text="-".
        /// При этом при вводе числа повторно не вызывалось PreviewIntegerTextChanged и вставлялось только число без "-".
        /// Тут мы проверям, что, когда фокус потерялся, если было нажато только "-" без числа, чтобы обнулить текст
        /// </summary>
        /// <param name="e"></param>
        private void TextBox_PreviewText_LostFocus_Execute(KeyboardFocusChangedEventArgs e)
        {
            var textBox = e.OriginalSource as PreviewTextBox;
            // A lone "-" left when focus moves away is cleared so no half-typed sign stays in the
            // box.
            if (textBox != null && String.Equals(textBox.Text, "-"))
                textBox.Text = string.Empty;
        }


        /// <summary>
        /// Метод отвечает на событие изменения текста в TextBox, в котором число должно быть целым
        /// </summary>
        private void TextBox_PreviewIntegerTextChanged_Execute(PreviewTextChangedEventArgs e)
        {
            if (!String.IsNullOrEmpty(e.Text))
            {
                long Value;
                // Uses the current culture with default integer styles. So "12.3" and "abc" are
                // blocked, while "-" alone is allowed as the start of a negative number.
                if (!long.TryParse(e.Text, out Value) && e.Text != "-")
                {
                    e.Handled = true;
                }
            }
        }


        /// <summary>
        /// Переименовать колонку для периода (заголовок + свойство)
        /// </summary>
        /// <param name="lTree">дерево</param>
        private void EditNameColumnForPastPeriod(RadTreeListView lTree, ContextPeriod periodOld, ContextPeriod periodNew)
        {
            GridViewColumn curColumn = null;
            foreach (GridViewColumn column in lTree.Columns)
            {
                // The column is found by comparing its header text with the old period name; the
                // first match wins.
                if (column.Header.ToString() == periodOld.Name)
                {
                    curColumn = column;
                    break;
                }
            }
            // If no column has the old name, neither the facts nor the grid are touched.
            if (curColumn == null)
                return;
            foreach (var fact in Builder.Facts)
            {
                // Moves each fact's past value from the old period name to the new one, since cell
                // templates look values up by period name. When only the dates changed, the key is
                // removed and added again unchanged.
                var val = fact.Value.PastValues[periodOld.Name];
                fact.Value.PastValues.Remove(periodOld.Name);
                fact.Value.PastValues.Add(periodNew.Name, val);
            }

            curColumn.Header = periodNew.Name;

            var ind = Package.ContextPeriods.IndexOf(periodNew);
            // The visibility binding uses the period's current position in ContextPeriods. For
            // example, position 2 gives the path "Package.ContextPeriods[2].IsVisible".
            BindingOperations.SetBinding(curColumn, GridViewColumn.IsVisibleProperty, new Binding("Package.ContextPeriods[" + ind + "].IsVisible"));
            // The cell template is rebuilt because it is built for one period name, and the old
            // one would still read the old key.
            curColumn.CellTemplate = CreateDataTemplate(periodNew.Name);
            curColumn.CellTemplate.LoadContent();
        }


        /// <summary>
        /// Добавить колонку для указанного периода
        /// </summary>
        /// <param name="lTree">дерево</param>
        /// <param name="period">период</param>
        private void AddColumnForPastPeriod(RadTreeListView lTree, ContextPeriod period)
        {
            // Past-period columns are read-only, can't be filtered, and start 150 wide.
            var column = new GridViewDataColumn
            {
                IsFilterable = false,
                IsReadOnly = true,
                Header = period.Name,
                Width = 150,
                DataType = typeof(string)
            };
            // The period is expected to already be in ContextPeriods, since its position there
            // becomes the visibility binding path.
            var ind = Package.ContextPeriods.IndexOf(period);
            BindingOperations.SetBinding(column, GridViewColumn.IsVisibleProperty, new Binding("Package.ContextPeriods[" + ind + "].IsVisible"));

            column.CellTemplate = CreateDataTemplate(period.Name);
            column.CellTemplate.LoadContent();
            // Index 0 means no position has been assigned yet; the column then goes just after the
            // last period column. For example, with IndexOfAdditionalColumnsInGrid = 3 and two
            // periods (the new one last), Index = 2 + 3 − 1 = 4, right after the first period's
            // column at 3.
            if (period.Index == 0)
            {
                period.Index = Package.ContextPeriods.Count() + Package.IndexOfAdditionalColumnsInGrid - 1;
            }
            // Inserting at Index puts the column among the other period columns, after the fixed
            // columns that come before them.
            lTree.Columns.Insert(period.Index, column);
            // Added columns are also collected in PastPeriodColumns, separately from the grid's
            // own Columns list.
            PastPeriodColumns.Add(column);
        }


        /// <summary>
        /// Добавить все колонки для всех предыдущих периодов
        /// </summary>
        /// <param name="treeListView">дерево</param>
        private void AddColumnsForAllPastPeriods(RadTreeListView treeListView)
        {
            // Gives the periods consecutive positions in collection order, starting after the
            // fixed columns: with an offset of 3, the periods get 3, 4, 5 and so on.
            var index = Package.IndexOfAdditionalColumnsInGrid;
            foreach (var period in Package.ContextPeriods)
            {
                period.Index = index;
                index++;
                AddColumnForPastPeriod(treeListView, period);
            }
            // The flag records that the period columns are now in the grid;
            // RemovePastPeriodsColumns resets it.
            isPastPeriodsColumnsAdded = true;
        }


        /// <summary>
        /// Удалить все колонки для предыдущих периодов
        /// </summary>
        private void RemovePastPeriodsColumns()
        {
            try
            {
                // The flag is cleared before any column is removed, and the removals themselves
                // run later on the dispatcher.
                isPastPeriodsColumnsAdded = false;
                foreach (ContextPeriod period in Package?.ContextPeriods)
                {
                    // The removal is queued, and the lambda reads period.Index when it runs, after
                    // the loop has already shifted the indices. With periods A at 3 and B at 4, B
                    // drops to 3. The queued removals then delete position 3 twice, first A's
                    // column and then B's. The Count check skips any position already past the
                    // end.
                    _radTreeListView.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        if (_radTreeListView.Columns.Count > period.Index)
                            _radTreeListView.Columns.RemoveAt(period.Index);
                    }));

                    // Every period after the current one moves down by one, so its Index matches
                    // the column position it will have once the earlier column is gone.
                    for (int i = Package.ContextPeriods.IndexOf(period) + 1; i < Package.ContextPeriods.Count(); i++)
                    {
                        Package.ContextPeriods[i].Index -= 1;
                    }
                }
            }
            catch (Exception e)
            {
                // Failures are only logged; no message is shown and the loop stops at the failing
                // period.
                Logger.Log.Error("Ошибка при удалении предыдущего периода.", e);
            }
        }



        /// <summary>
        /// Удалить вид колонки для периода
        /// </summary>
        /// <param name="period">период</param>
        private void RemoveColumnForPeriod(ContextPeriod period)
        {
            // Deferred to the grid's dispatcher, and run with the period's Index as it stands at
            // that time.
            _radTreeListView.Dispatcher.BeginInvoke((Action)(() =>
            {
                _radTreeListView.Columns.RemoveAt(period.Index);
            }));

            // Later periods shift down by one: removing the column at 4 while others sit at 5 and
            // 6 leaves them at 4 and 5. The period itself stays in ContextPeriods.
            for (int i = Package.ContextPeriods.IndexOf(period) + 1; i < Package.ContextPeriods.Count(); i++)
            {
                Package.ContextPeriods[i].Index -= 1;
            }
        }

    }
}
