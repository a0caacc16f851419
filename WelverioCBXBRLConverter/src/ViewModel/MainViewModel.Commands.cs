/*
 * Exposes the main window's bindable state and commands, so the view can bind to the loaded
 * package, its footnotes, the grid's tree rows and the busy indicator. Each command is created on
 * first read, cached in a field, and kept; its enable check runs again whenever the command
 * manager asks, reading that same state. Focus handlers for the Telerik grid turn a focused cell
 * into CurrentTreeViewItem and СurrentValueClass, and the footnote link and unlink checks then
 * read those two. Setting Package clears the validation and period-compare logs. A static helper
 * builds a shallow copy of a tree node.
 */
#region Using Directives

using System;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using System.Collections.Generic;
using Diwen.Xbrl;
using CommonInfrastructure;
using TaxonomyReader;
using TaxonomyReaderApp;
using System.Windows.Controls;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using GalaSoft.MvvmLight.Messaging;
using System.Diagnostics;
using System.Collections.ObjectModel;
using System.Linq;
using Ionic.Zip;
using System.Security.Cryptography;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Welverio.CB.XBRL_Converter.Model;
using Welverio.CB.XBRL_Converter.Xbrl_Handle;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Collections.Concurrent;

using System.Windows.Documents;
using Welverio.CB.XBRL_Converter.View;
using TreeViewItem = TaxonomyReaderApp.TreeViewItem;

#endregion

namespace Welverio.CB.XBRL_Converter.ViewModel
{
    /// <summary>
    /// This class contains properties that the main View can data bind to.
    /// <para>
    /// Use the <strong>mvvminpc</strong> snippet to add bindable properties to this ViewModel.
    /// </para>
    /// <para>
    /// You can also use Blend to data bind with the tool's support.
    /// </para>
    /// <para>
    /// See http://www.galasoft.ch/mvvm
    /// </para>
    /// </summary>
    public sealed partial class MainViewModel : ViewModelBase, IMainViewModel
    {
        #region *** Constants and static fields ***
        #endregion

        #region *** Constructors ***
        #endregion

        #region *** Properties and indexers ***

        /// <summary>
        /// The value object of the grid cell that has focus. ContentControl_GotFocus_Execute sets
        /// it, and the footnote link and unlink commands read its LocObj and Value. It is null
        /// while a plain editor has focus.
        /// </summary>
        public ValueClass СurrentValueClass
        {
            get { return _currentValueClass; }
            set
            {
                _currentValueClass = value;
                RaisePropertyChanged(() => СurrentValueClass);
            }
        }

        /// <summary>
        /// Besides raising change notification, a non-null row records the grid's vertical position
        /// in Value_ScrollBar, keeping the bound scroll bar level with the grid.
        /// </summary>
        public TreeViewItem CurrentTreeViewItem
        {
            get { return _currentTreeViewItem; }
            set
            {
                _currentTreeViewItem = value;
                RaisePropertyChanged(() => CurrentTreeViewItem);

                if (value != null)
                {
                    // NeedScroll doubles as a gate: while it is false, choosing a row does not
                    // touch Value_ScrollBar.
                    if (NeedScroll == false)
                        return;

                    // NeedScroll is cleared around the Value_ScrollBar assignment, so any code
                    // that reads the flag during that assignment sees it false. It is set again
                    // right after.
                    NeedScroll = false;

                    var scrollViewer = _radTreeListView.ChildrenOfType<GridViewScrollViewer>().FirstOrDefault();
                    // The offset is scaled down by ten and rounded by Convert.ToInt32 to the
                    // nearest integer, with halves going to the even one. For example, a
                    // VerticalOffset of 235.7 gives 23.57, which stores 24.
                    Value_ScrollBar = Convert.ToInt32(scrollViewer.VerticalOffset / 10);
                    NeedScroll = true;

                    var axisMemberId = value.AxisMemberId;
                }
            }
        }

        public SettingInfo Settings
        {
            get { return _settings; }
            set
            {
                _settings = value;
                RaisePropertyChanged(() => Settings);
            }
        }

        public ObservableCollection<AxisWithMembers> AxisesMembers
        {
            get { return _axisesMembers; }
            set
            {
                _axisesMembers = value;
                RaisePropertyChanged(() => AxisesMembers);
            }
        }


        public ObservableCollection<PackageDateTime> PackageDateList
        {
            get { return _packageDateList; }
            set
            {
                _packageDateList = value;
                RaisePropertyChanged(() => PackageDateList);
            }
        }

        private List<HycDimension> Axises
        {
            get { return _axises; }
            set
            {
                _axises = value;
                RaisePropertyChanged(() => Axises);
            }
        }

        public TreeViewTaxonomyBuilder Builder
        {
            get { return _builder; }
            set
            {
                _builder = value;
                RaisePropertyChanged(() => Builder);
            }
        }

        /// <summary>
        /// The getter pulls the footnote collection from the current package's footnote link
        /// whenever that chain exists, so the package's list wins over any earlier assigned one. If
        /// the chain is broken, the last collection stays. That refresh raises no change
        /// notification; only the setter does.
        /// </summary>
        public ObservableCollection<FootNote> ListFootNotes
        {
            get
            {
                if (Package?.FootNoteLink?.FootNotes != null)
                {
                    _listFootNotes = Package.FootNoteLink.FootNotes;
                }

                return _listFootNotes;
            }
            set
            {
                _listFootNotes = value;
                RaisePropertyChanged(() => ListFootNotes);
            }
        }


        /// <summary>
        /// Row source for the tree list grid. CheckScroll and most command enable checks treat null
        /// as "no report shown".
        /// </summary>
        public ObservableCollection<TreeViewItem> GridTreeView
        {
            get
            {
                return _gridTreeView;
            }
            set
            {
                _gridTreeView = value;
                RaisePropertyChanged(() => GridTreeView);
            }
        }

        public Visibility IsScrollVisible
        {
            get { return _scrollVisible; }
            set
            {
                _scrollVisible = value;
                RaisePropertyChanged("IsScrollVisible");
            }
        }

        /// <summary>
        /// Runs its body synchronously on the UI thread through the application dispatcher, so it
        /// can be called from worker threads. The scroll bar is shown only when GridTreeView has at
        /// least one row.
        /// </summary>
        public void CheckScroll()
        {
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (GridTreeView != null && GridTreeView.Count > 0)
                {
                    IsScrollVisible = Visibility.Visible;
                }
                else
                {
                    IsScrollVisible = Visibility.Collapsed;
                }

                // The bound scroll value goes back to 0 only when the grid has built its scroll
                // viewer. Before the template exists, the old value stays.
                var scrollViewer = _radTreeListView.ChildrenOfType<GridViewScrollViewer>().FirstOrDefault();
                if (scrollViewer != null)
                {
                    Value_ScrollBar = 0;
                }
            }));
        }


        #region IsBusy

        /// <summary>
        /// Setting and clearing are serialized by _setIsBusyLock. The setter can refuse to clear
        /// the flag: while an async operation's cancellation source exists, the flag stays set.
        /// </summary>
        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                lock (_setIsBusyLock)
                {
                    // A request to clear is ignored while
                    // CurentAsyncOperationCancellationTokenSource is non-null. The busy overlay
                    // therefore stays up until whoever owns that source sets it to null and clears
                    // IsBusy again.
                    if (value == false)
                    {
                        if (CurentAsyncOperationCancellationTokenSource != null)
                        {
                            return;
                        }
                    }

                    _isBusy = value;
                    // Each time the flag is cleared, BusyContent goes back to its default loading
                    // text. The next operation that does not set its own text then shows that
                    // default.
                    if (!_isBusy)
                    {
                        BusyContent = "Идет загрузка...";
                    }
                    RaisePropertyChanged("IsBusy");
                }
            }
        }

        public string BusyContent
        {
            get { return _busyContent; }
            set
            {
                _busyContent = value;
                RaisePropertyChanged(() => BusyContent);
            }
        }

        /// <summary>
        /// Plain auto-properties with no change notification. They serve as in-process flags for
        /// long operations, not as binding sources.
        /// </summary>
        public bool IsBranchOpeningAsync
        {
            get; set;
        }

        public bool IsSetFilterForFactData
        {
            get; set;
        }

        /// <summary>
        /// Method pair that wraps the IsBranchOpeningWhileSearchAsync property, reading and writing
        /// the same value.
        /// </summary>
        public bool GetIsBranchOpeningWhileSearchAsync()
        {
            return IsBranchOpeningWhileSearchAsync;
        }
        public void SetIsBranchOpeningWhileSearchAsync(bool value)
        {
            IsBranchOpeningWhileSearchAsync = value;
        }

        public bool IsBranchWithTypedMembersOpeningAsync
        {
            get; set;
        }

        public bool IsPeriodCompareGoing { get; set; }

        public bool IsValidationGoing { get; set; }

        public bool IsSearchGoing { get; set; }

        public bool IsExportGoing { get; set; }

        public bool FirstSearchInThisReport { get; set; }

        public Visibility Visibility_Find
        {
            get { return _visibility_Find; }
            set
            {
                _visibility_Find = value;
                RaisePropertyChanged("Visibility_Find");
            }
        }

        #endregion IsBusy


        /// <summary>
        /// Assigning a package, even the same one or null, empties both log views first. It then
        /// notifies Package and also IsSearchEnabled, because search availability depends on the
        /// package.
        /// </summary>
        public PackageModel Package
        {
            get { return _package; }
            set
            {
                _package = value;

                ValidationLogControlVM.ClearAll();
                PeriodCompareLogControlVM.Clear();

                RaisePropertyChanged("Package");
                RaisePropertyChanged("IsSearchEnabled");
            }
        }

        public string SourceData
        {
            get { return _sourceData; }
            set
            {
                _sourceData = value;
                RaisePropertyChanged("SourceData");
            }
        }
        #endregion

        #region *** Commands ***
        #region FootNote_LinkCommand

        /// <summary>
        /// Link is enabled only when a report is shown and the package has a footnote link. The
        /// focused cell must hold a non-empty value, and a footnote must be selected. The cell must
        /// also not already be linked to that footnote.
        /// </summary>
        public ICommand FootNote_LinkCommand
        {
            get
            {
                return _footNote_LinkCommand
                    ?? (_footNote_LinkCommand = new RelayCommand(FootNote_LinkCommandExecute, () =>
                      {
                          if (GridTreeView != null && Builder != null)
                          {
                              if (Package?.FootNoteLink != null)
                              {
                                  // String.IsNullOrEmpty on the value's ToString result rules out
                                  // cells whose value is null or renders as empty text. A plain
                                  // editor focus nulls СurrentValueClass, and that also disables
                                  // linking.
                                  if (!String.IsNullOrEmpty(СurrentValueClass?.Value?.ToString()) && AddFootNote_SelectedItem != null && СurrentValueClass != null)
                                  {
                                      // A cell without a locator object cannot have an arc yet, so
                                      // it passes straight away. Otherwise no arc may pair this
                                      // locator's label with the selected footnote's label. Two
                                      // arcs linking the same pair are thus prevented.
                                      if (СurrentValueClass.LocObj == null || (СurrentValueClass.LocObj != null 
                                          && !(Package.FootNoteLink.FootNoteArcs.Any(f => f.Loc_label == СurrentValueClass.LocObj.Label && f.Footnote_label == AddFootNote_SelectedItem.Label))))
                                      {
                                          return true;
                                      }
                                  }
                              }
                          }
                         
                          return false;
                      }));
            }
        }

        #endregion

        #region FootNote_UnLinkCommand

        /// <summary>
        /// Unlink is the reverse of link: enabled only when the focused cell has a locator and an
        /// arc already joins that locator's label to the selected footnote's label.
        /// </summary>
        public ICommand FootNote_UnLinkCommand
        {
            get
            {
                return _footNote_UnLinkCommand
                    ?? (_footNote_UnLinkCommand = new RelayCommand(FootNote_UnLinkCommandExecute, () =>
                    {
                        if (GridTreeView != null && Builder != null && AddFootNote_SelectedItem != null)
                        {
                            if (СurrentValueClass?.LocObj != null && Package.FootNoteLink != null)
                            {
                                return Package.FootNoteLink.FootNoteArcs.Any(f => f.Loc_label == СurrentValueClass.LocObj.Label && f.Footnote_label == AddFootNote_SelectedItem.Label);
                            }
                        }

                        return false;
                    }));
            }
        }

        #endregion

        #region FootNote_NewCommand

        /// <summary>
        /// Creating a footnote needs only a shown report. The edit and delete commands below also
        /// need a footnote selected in AddFootNote_SelectedItem.
        /// </summary>
        public ICommand FootNote_NewCommand
        {
            get
            {
                return _footNote_NewCommand
                    ?? (_footNote_NewCommand = new RelayCommand(FootNote_NewCommandExecute, () =>
                    {
                        return GridTreeView != null && Builder != null;
                    }));
            }
        }
        #endregion

        #region TestIn

        public ICommand TestIn
        {
            get
            {
                return _testIn
                    ?? (_testIn = new RelayCommand(TestInExecute, () =>
                    {
                        return GridTreeView != null && Builder != null;
                    }));
            }
        }
        #endregion

        #region GrLogCsv_InExcel

        public ICommand GrLogCsv_InExcel
        {
            get
            {
                return _grLogCsv_InExcel
                    ?? (_grLogCsv_InExcel = new RelayCommand(GrLogCsv_InExcel_Execute, () =>
                    {
                        return GridTreeView != null && Builder != null;
                    }));
            }
        }
        #endregion

        #region FootNote_EditCommand

        public ICommand FootNote_EditCommand
        {
            get
            {
                return _footNote_EditCommand
                    ?? (_footNote_EditCommand = new RelayCommand(FootNote_EditCommandExecute, () =>
                    {
                        return GridTreeView != null && Builder != null && AddFootNote_SelectedItem != null;
                    }));
            }
        }
        #endregion

        #region FootNote_DeleteCommand

        public ICommand FootNote_DeleteCommand
        {
            get
            {
                return _footNote_DeleteCommand
                    ?? (_footNote_DeleteCommand = new RelayCommand(FootNote_DeleteCommandExecute, () =>
                    {
                        return GridTreeView != null && Builder != null && AddFootNote_SelectedItem != null;
                    }));
            }
        }
        #endregion

        #region AddFootNote_CloseCommand

        /// <summary>
        /// Close and save are built without an enable check, so MvvmLight's RelayCommand always
        /// reports them as executable.
        /// </summary>
        public ICommand AddFootNote_CloseCommand
        {
            get
            {
                return _addFootNote_CloseCommand
                    ?? (_addFootNote_CloseCommand = new RelayCommand(AddFootNote_CloseCommandExecute));
            }
        }
        #endregion

        #region AddFootNote_SaveCommand

        public ICommand AddFootNote_SaveCommand
        {
            get
            {
                return _addFootNote_SaveCommand
                    ?? (_addFootNote_SaveCommand = new RelayCommand(AddFootNote_SaveCommandExecute));
            }
        }
        #endregion

        #region ValidatePrevPeriodInstanceCommand

        /// <summary>
        /// Period comparison runs PeriodsComparisonAsync. It is enabled only when a report is shown
        /// and the package has at least one context period, so a package with an empty period list
        /// keeps it disabled.
        /// </summary>
        public ICommand ValidatePrevPeriodInstanceCommand
        {
            get
            {
                return _validatePrevPeriodInstanceCommand
                    ?? (_validatePrevPeriodInstanceCommand = new RelayCommand(PeriodsComparisonAsync, () =>
                      {
                          if (GridTreeView != null && Builder != null)
                          {
                              if (Package?.ContextPeriods != null)
                              {
                                  return Package.ContextPeriods.Count > 0;
                              }
                          }

                          return false;
                      }));
            }
        }
        #endregion

        #region СustUpdateTaxonomCommand

        public ICommand СustUpdateTaxonomCommand
        {
            get
            {
                return _custUpdateTaxonomCommand
                    ?? (_custUpdateTaxonomCommand = new RelayCommand(СustUpdateTaxonomCommandExecute));
            }
        }
        #endregion

        #region HelpCommand

        public ICommand HelpCommand
        {
            get
            {
                return _helpCommand
                    ?? (_helpCommand = new RelayCommand(HelpCommandExecute));
            }
        }

        /// <summary>
        /// Shows only an informational error box saying the feature is in development. The box is
        /// owned by the active window; SingleOrDefault yields null when no window is active.
        /// </summary>
        void СustUpdateTaxonomCommandExecute()
        {
            var currentWindow = Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive);
            MessageBox.Show(currentWindow, "Функция находится в разработке", "Извините...", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// Opens the help file on a separate STA foreground thread. Because it is a foreground
        /// thread, the process stays alive until that thread has finished launching the file.
        /// </summary>
        void HelpCommandExecute()
        {
            Thread thrd = new Thread(new ThreadStart(ThreadStartingPoint));
            thrd.SetApartmentState(ApartmentState.STA);
            thrd.IsBackground = false;
            thrd.Start();
        }

        void ThreadStartingPoint()
        {
            // The relative file name is resolved by the shell against the process's current
            // working directory, not the executable's folder.
            Process.Start("help.chm");
        }
        #endregion

        #region FindOpen

        /// <summary>
        /// Opening search needs a loaded package, and FindOpenExecute checks the same condition
        /// again before showing the panel.
        /// </summary>
        public ICommand FindOpen
        {
            get
            {
                return _findOpen
                    ?? (_findOpen = new RelayCommand(FindOpenExecute, () =>
                    {
                        return Package != null;
                    }));
            }
        }
        #endregion

        #region FindInGridCommand

        public ICommand FindInGridCommand
        {
            get
            {
                return _findInGridCommand
                    ?? (_findInGridCommand = new RelayCommand(FindInGridCommandExecute));
            }
        }




        #endregion

        #region FindNextInGridCommand

        /// <summary>
        /// Enabled state mirrors IsNextEnabled, which the search code maintains. The button changes
        /// only when the command manager requeries.
        /// </summary>
        public ICommand FindNextInGridCommand
        {
            get
            {
                return _findNextInGridCommand
                    ?? (_findNextInGridCommand = new RelayCommand(FindNextInGridCommandExecute, () =>
                    {
                        return IsNextEnabled;
                    }));
            }
        }
        #endregion

        #region MoveCommand
        /// <summary>
        /// Takes the target tree row as its command parameter, typed as TreeViewItem.
        /// </summary>
        public ICommand MoveCommand
        {
            get
            {
                return _moveCommand
                    ?? (_moveCommand = new RelayCommand<TreeViewItem>(MoveCommandExecute));
            }
        }
        #endregion

        #region CloseFindInGridCommand
        public ICommand CloseFindInGridCommand
        {
            get
            {
                return _closeFindInGridCommand
                    ?? (_closeFindInGridCommand = new RelayCommand(CloseFindInGridCommandExecute));
            }
        }
        #endregion

        #region ScrollGoTop
        public ICommand ScrollGoTop
        {
            get
            {
                return _scrollGoTop
                    ?? (_scrollGoTop = new RelayCommand(ScrollGoTopExecute));
            }
        }
        #endregion

        #region ScrollGoBottom

        public ICommand ScrollGoBottom
        {
            get
            {
                return _scrollGoBottom
                    ?? (_scrollGoBottom = new RelayCommand(ScrollGoBottomExecute));
            }
        }
        #endregion

        /// <summary>
        /// Marks the search panel active, makes it visible, and puts keyboard focus in the search
        /// box when the view has supplied that box.
        /// </summary>
        void FindOpenExecute()
        {
            if (Package != null)
            {
                IsSearchPanelActive = true;
                Visibility_Find = Visibility.Visible;

                if (_txtFindInTree != null)
                {
                    _txtFindInTree.Focus();
                }
            }
        }

        #region ValidateInstanceCommand

        /// <summary>
        /// Formula validation runs RunCheckFormulasAsync whenever a report grid and builder exist,
        /// with no check on the package contents.
        /// </summary>
        public ICommand ValidateInstanceCommand
        {
            get
            {
                return _validateInstanceCommand
                    ?? (_validateInstanceCommand = new RelayCommand(RunCheckFormulasAsync, () =>
                    {
                        return GridTreeView != null && Builder != null;
                    }));
            }
        }
        #endregion

        #region UpdateProgramCommand

        /// <summary>
        /// Gets the UpdateProgramCommand.
        /// </summary>
        public ICommand UpdateProgramCommand
        {
            get
            {
                return _updateProgramCommand
                    ?? (_updateProgramCommand = new RelayCommand(UpdateProgramCommandExecute));
            }
        }

        #endregion

        #region HelpProgramCommand

        /// <summary>
        /// Gets the HelpProgramCommand.
        /// </summary>
        public ICommand HelpProgramCommand
        {
            get
            {
                return _helpProgramCommand
                    ?? (_helpProgramCommand = new RelayCommand(HelpProgramCommandExecute));
            }
        }
        #endregion


        #region СreateReportingPackegeCommand

        /// <summary>
        /// Gets the СreateReportingPackegeCommand.
        /// </summary>
        public ICommand СreateReportingPackegeCommand
        {
            get
            {
                return _createReportingPackegeCommand
                    ?? (_createReportingPackegeCommand = new RelayCommand(PackageExecute, () =>
                      {
                          return GridTreeView != null && Builder != null;
                      }));
            }
        }
        #endregion



        #region PreviewKeyDown_Window

        /// <summary>
        /// The commands below wrap WPF and Telerik input events as typed RelayCommands. The handler
        /// receives the event args as its parameter and can set Handled to stop the input.
        /// </summary>
        public ICommand PreviewKeyDown_Window
        {
            get
            {
                return _previewKeyDown_Window
                    ?? (_previewKeyDown_Window = new RelayCommand<KeyEventArgs>(PreviewKeyDown_WindowExecute));
            }
        }

        #endregion

        #region RadNumericUpDown_PreviewExecuted

        public ICommand RadNumericUpDown_PreviewExecuted
        {
            get
            {
                return _radNumericUpDown_PreviewExecuted
                    ?? (_radNumericUpDown_PreviewExecuted = new RelayCommand<ExecutedRoutedEventArgs>(RadNumericUpDown_PreviewExecuted_Execute));
            }
        }

        #endregion

        #region TextBox_PreviewTextChanged

        public ICommand TextBox_PreviewTextChanged
        {
            get
            {
                return _textBox_PreviewTextChanged
                    ?? (_textBox_PreviewTextChanged = new RelayCommand<Extended.Windows.Controls.PreviewTextChangedEventArgs>(TextBox_PreviewTextChanged_Execute));
            }
        }
        #endregion

        #region TextBox_PreviewIntegerTextChanged

        public ICommand TextBox_PreviewIntegerTextChanged
        {
            get
            {
                return _textBox_PreviewIntegerTextChanged
                    ?? (_textBox_PreviewIntegerTextChanged = new RelayCommand<Extended.Windows.Controls.PreviewTextChangedEventArgs>(TextBox_PreviewIntegerTextChanged_Execute));
            }
        }
        #endregion


        #region RadNumericUpDown_PreviewKeyDown

        public ICommand RadNumericUpDown_PreviewKeyDown
        {
            get
            {
                return _radNumericUpDown_PreviewKeyDown
                    ?? (_radNumericUpDown_PreviewKeyDown = new RelayCommand<KeyEventArgs>(RadNumericUpDown_PreviewKeyDown_Execute));
            }
        }
        #endregion

        #region RadNumericUpDown_PreviewTextInput_ForPrecision

        public ICommand RadNumericUpDown_PreviewTextInput_ForPrecision
        {
            get
            {
                return _radNumericUpDown_PreviewTextInput_ForPrecision
                    ?? (_radNumericUpDown_PreviewTextInput_ForPrecision = new RelayCommand<TextCompositionEventArgs>(RadNumericUpDown_PreviewTextInput_ForPrecision_Execute));
            }
        }
        #endregion
        
        #region TextBox_PreviewTextBox_LostFocus

        public ICommand TextBox_PreviewTextBox_LostFocus
        {
            get
            {
                return _textBox_PreviewTextBox_LostFocus
                    ?? (_textBox_PreviewTextBox_LostFocus = new RelayCommand<KeyboardFocusChangedEventArgs>(TextBox_PreviewText_LostFocus_Execute));
            }
        }
        #endregion

        #region PrecisionValidateCommand

        public ICommand PrecisionValidateCommand
        {
            get
            {
                return _precisionValidateCommand
                    ?? (_precisionValidateCommand = new RelayCommand<KeyboardFocusChangedEventArgs>(PrecisionValidateCommandExecute));
            }
        }

        #endregion

        #region Precision_ValueChanged

        public ICommand Precision_ValueChanged
        {
            get
            {
                return _precision_ValueChanged
                    ?? (_precision_ValueChanged = new RelayCommand<RadRangeBaseValueChangedEventArgs>(Precision_ValueChanged_Execute));
            }
        }
        #endregion

        #region PrecisionRadNumericUpDown_PreviewKeyDown

        public ICommand PrecisionRadNumericUpDown_PreviewKeyDown
        {
            get
            {
                return _precisionRadNumericUpDown_PreviewKeyDown
                    ?? (_precisionRadNumericUpDown_PreviewKeyDown = new RelayCommand<KeyEventArgs>(PrecisionRadNumericUpDown_PreviewKeyDown_Execute));
            }
        }
        #endregion


        #region ContentControl_GotKeyboardFocus

        /// <summary>
        /// Keeps Shift+Tab working in the grid when focus lands on a cell's ContentControl wrapper
        /// instead of its editor. Coming back from a text box at caret 0, or from a combo box, with
        /// only Shift held, it moves to the previous cell. In other cases it forwards focus to the
        /// first control inside the wrapper.
        /// </summary>
        private void ContentControl_GotKeyboardFocus_Execute(KeyboardFocusChangedEventArgs e)
        {
            // The comparison uses the exact runtime type name, so classes derived from
            // ContentControl are not handled here.
            if (e.NewFocus != null && e.NewFocus.GetType().Name == "ContentControl")
            {
                Control control = ((ContentControl)e.NewFocus).ChildrenOfType<Control>().FirstOrDefault();
                // When focus came from a text box, focus is never forwarded to the inner control,
                // even if the Shift test fails.
                if (e.OldFocus is TextBox)
                {
                    // The text box comes from the grid's current cell, not from OldFocus, and may
                    // be absent when OldFocus lay outside that cell.
                    TextBox textBox = _radTreeListView.CurrentCell.ChildrenOfType<TextBox>().FirstOrDefault();
                    // Keyboard.Modifiers must equal Shift alone. Ctrl+Shift or Alt+Shift do not
                    // trigger the move back.
                    if (textBox != null && textBox.CaretIndex == 0 && Keyboard.Modifiers == ModifierKeys.Shift)
                    {
                        RadGridViewCommands.MovePrevious.Execute(null);
                        e.Handled = true;
                    }
                }
                else if (e.OldFocus is RadComboBox && e.NewFocus is ContentControl)
                {
                    if (Keyboard.Modifiers == ModifierKeys.Shift)
                    {
                        RadGridViewCommands.MovePrevious.Execute(null);
                        e.Handled = true;
                    }

                }
                else if (control != null)
                {
                    // This branch is reached only when focus came from neither a text box nor a
                    // combo box. Focusing the inner control keeps the ContentControl from holding
                    // keyboard focus itself.
                    control.Focus();
                }
            }
        }

        public ICommand ContentControl_GotKeyboardFocus
        {
            get
            {
                return _contentControl_GotKeyboardFocus
                    ?? (_contentControl_GotKeyboardFocus = new RelayCommand<KeyboardFocusChangedEventArgs>(ContentControl_GotKeyboardFocus_Execute));
            }
        }
        #endregion

        #region ContentControl_GotFocus

        /// <summary>
        /// Makes the focused cell the grid's current cell and records which row and value it
        /// belongs to. The focus source decides how much is recorded.
        /// </summary>
        private void ContentControl_GotFocus_Execute(RoutedEventArgs e)
        {
            ContentControl control = e.Source as ContentControl;
            if (control != null)
            {
                // The cell is found by walking up from the ContentControl. A ContentControl
                // outside a grid cell changes nothing, not even СurrentValueClass.
                GridViewCell viewCell = control.ParentOfType<GridViewCell>();
                if (viewCell != null)
                {
                    viewCell.IsCurrent = true;
                    // The column name picks which value of the row's fact is current. MainValue
                    // uses the main value, and AddMainValue uses the additional value. Any other
                    // column is treated as a past period and looked up in PastValues by its header
                    // text: a column with header "Q1" reads PastValues["Q1"].
                    switch (viewCell.Column.Name)
                    {
                        case "MainValue":
                            СurrentValueClass = ((TreeViewItem)viewCell.DataContext).Fact.Value;
                            break;
                        case "AddMainValue":
                            СurrentValueClass = ((TreeViewItem)viewCell.DataContext).Fact.AdditionalValue;
                            break;
                        default:
                            СurrentValueClass = ((TreeViewItem)viewCell.DataContext).Fact.PastValues[viewCell.Column.Header.ToString()];
                            break;
                    }

                    // The row is assigned after the value, so handlers reacting to
                    // CurrentTreeViewItem already see the matching СurrentValueClass.
                    CurrentTreeViewItem = (TreeViewItem)viewCell.DataContext;
                }
            }
            else
            {
                // For numeric and text editors, the row becomes current but the value is cleared.
                // Footnote link and unlink stay disabled while a plain editor has focus.
                if (e.Source is RadMaskedNumericInput)
                {
                    GridViewCell cell = ((RadMaskedNumericInput)e.Source).ParentOfType<GridViewCell>();
                    if (cell != null)
                    {
                        cell.IsCurrent = true;
                        CurrentTreeViewItem = (TreeViewItem)cell.DataContext;
                    }
                    СurrentValueClass = null;
                }
                else if (e.Source is TextBox)
                {
                    GridViewCell cell = ((TextBox)e.Source).ParentOfType<GridViewCell>();
                    if (cell != null)
                    {
                        cell.IsCurrent = true;
                        CurrentTreeViewItem = (TreeViewItem)cell.DataContext;
                    }
                    СurrentValueClass = null;
                }
                else if (e.Source is RadComboBox)
                {
                    // A combo box only makes its cell current. Both the current row and the
                    // current value keep whatever they held before.
                    var cell = ((RadComboBox)e.Source).ParentOfType<GridViewCell>();

                    if (cell != null)
                    {
                        cell.IsCurrent = true;
                    }
                }
                else
                {
                    СurrentValueClass = null;
                }
            }
        }

        public ICommand ContentControl_GotFocus
        {
            get
            {
                return _contentControl_GotFocus
                    ?? (_contentControl_GotFocus = new RelayCommand<RoutedEventArgs>(ContentControl_GotFocus_Execute));
            }
        }

        #endregion

        #region RadNumericUpDown_PreviewMouseWheel

        public ICommand RadNumericUpDown_PreviewMouseWheel
        {
            get
            {
                return _radNumericUpDown_PreviewMouseWheel
                    ?? (_radNumericUpDown_PreviewMouseWheel = new RelayCommand<MouseWheelEventArgs>(RadNumericUpDown_PreviewMouseWheel_Execute));
            }
        }

        #endregion
        #endregion

        #region Implementation of IMainViewModel

        /// <summary>
        /// Builds a new node from an existing one by copying the listed properties; every other
        /// property keeps the constructor's default. Apart from Children, the copied reference
        /// properties point to the same objects as the source, including Parent.
        /// </summary>
        static TreeViewItem CreateCopyOfNode(TreeViewItem item)
        {
            TreeViewItem node = new TreeViewItem("", "")
            {
                MyPresentationLinkBO = item.MyPresentationLinkBO,
                MyTaxonomy = item.MyTaxonomy,
                MyDefinition = item.MyDefinition,
                MyPresentationBO = item.MyPresentationBO,
                IsFirstLevelTreeElement = item.IsFirstLevelTreeElement,
                IsSecondLevelTreeElement = item.IsSecondLevelTreeElement,
                IsNodeFilled = item.IsNodeFilled,
                Parent = item.Parent,
                Name = item.Name,
                NamespacePrefix = item.NamespacePrefix,
                NameForInstance = item.NameForInstance,
                AxisName = item.AxisName,
                AxisNamespace = item.AxisNamespace,
                IsNodeForTypedMembers = item.IsNodeForTypedMembers,
                IsTyped = item.IsTyped,
                Href = item.Href,
                IsAbstract = item.IsAbstract,
                IsBuiltByDefinitionBoundToPresentation = item.IsBuiltByDefinitionBoundToPresentation,
                IsTable = item.IsTable,
                ElementInTaxonomy = item.ElementInTaxonomy,
                FilteredDimensions = item.FilteredDimensions,
                IsMember = item.IsMember,
                DimensionHref = item.DimensionHref,
                Children = new ChildrenCollection(item.Children),
                IsMemberParent = item.IsMemberParent,
                AxisesHrefsAlreadyBuilt = item.AxisesHrefsAlreadyBuilt,
                ShouldCheckExclusionsWhileAddingDomains = item.ShouldCheckExclusionsWhileAddingDomains,
                HycElements = item.HycElements,
                TypedDomainRef = item.TypedDomainRef,
                TypedDomainRefNmsp = item.TypedDomainRefNmsp,
                MyHyperCube = item.MyHyperCube,
                IsDefaultMember = item.IsDefaultMember
            };

            // The copy is not added to Parent's children, although its Parent property refers to
            // the source's parent.
            return node;
        }
        #endregion
    }
}
