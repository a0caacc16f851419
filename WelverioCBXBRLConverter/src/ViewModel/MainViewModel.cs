/*
 * Holds the main window's state and commands, and handles how taxonomy tree rows expand and how
 * the program closes. AsyncOperationInit and AsyncOperationFinish must be called as a pair.
 * Between them, one shared cancellation token source marks a single running operation, and IsBusy
 * stays set. Expanding a row runs in two stages. OnRowIsExpandedChanging can cancel the expansion
 * of a filter node whose member-leaf count is out of range, through CheckMaxCountOfLeafs.
 * OnRowIsExpandedChanged builds missing children in the background on a copy of the node and moves
 * them onto the original with CopyChildrenToOriginalItem. The constructor wires the log view
 * models, the expansion commands and a focus timer, and WindowClosing asks the user to confirm
 * exit and save a changed package.
 */
using CommonInfrastructure;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.VisualBasic.FileIO;
using Telerik.Windows.Controls;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using CommonServiceLocator;
using Microsoft.Win32;
using Welverio.CB.XBRL_Converter.Model;
using Welverio.CB.XBRL_Converter.Properties;
using Welverio.CB.XBRL_Converter.Xbrl_Handle;
using TaxonomyReader;
using TaxonomyReaderApp;
using Telerik.Windows.Controls.GridView;
using Application = System.Windows.Application;
using TreeViewItem = TaxonomyReaderApp.TreeViewItem;
using System.Windows.Interop;
using System.Security.Cryptography;
using System.Windows.Controls;
using Diwen.Xbrl;
using Welverio.CB.XBRL_Converter.Log;

namespace Welverio.CB.XBRL_Converter.ViewModel
{
    public sealed partial class MainViewModel : ViewModelBase, IMainViewModel
    {
        #region поля
        #region RelayCommand
        /// <summary>
        /// Backing fields for the window's commands. Each one holds a RelayCommand that is bound to
        /// a toolbar button, menu item or control event.
        /// </summary>
        private RelayCommand _helpProgramCommand;
        private RelayCommand _updateProgramCommand;
        private RelayCommand<object> _createPackageCommand;
        private RelayCommand<object> _editPackageCommand;
        private RelayCommand _savePackageCommand;
        private RelayCommand _setFilterFromFactDataCommand;
        private RelayCommand _editOpenedDimensionsCommand;
        private RelayCommand<object> _openPackageCommand;
        private RelayCommand<bool> _closePackageCommand;
        private RelayCommand<object> _loadReportDataCommand;
        private RelayCommand _exitCommand;
        private RelayCommand _taxonomyDataCommand;
        private RelayCommand _unitsDataCommand;
        private RelayCommand _addFileToPackageCommand;
        private RelayCommand<object> _addPeriodToPackageCommand;
        private RelayCommand<object> _openFilterTreeListCommand;
        private RelayCommand _setDecimalsForReportCommand;
        private RelayCommand _treeTaxonomyExportToExcelCommand;
        private RelayCommand _setSettingsCommand;
        private RelayCommand<object> _deleteFileToPackageCommand;
        private RelayCommand<object> _editFileToPackageCommand;
        private RelayCommand<object> _deletePeriodToPackageCommand;
        private RelayCommand<object> _editPeriodToPackageCommand;
        private RelayCommand _createReportingPackegeCommand;
        private RelayCommand _validateInstanceCommand;
        private RelayCommand _validatePrevPeriodInstanceCommand;
        private RelayCommand _custUpdateTaxonomCommand;
        private RelayCommand<KeyEventArgs> _previewKeyDown_Window;
        private RelayCommand<KeyEventArgs> _radNumericUpDown_PreviewKeyDown;
        private RelayCommand<KeyEventArgs> _precisionRadNumericUpDown_PreviewKeyDown;
        private RelayCommand<TextCompositionEventArgs> _radNumericUpDown_PreviewTextInput_ForPrecision;
        private RelayCommand<KeyboardFocusChangedEventArgs> _precisionValidateCommand;
        private RelayCommand<KeyboardFocusChangedEventArgs> _textBox_PreviewTextBox_LostFocus;
        private RelayCommand<ExecutedRoutedEventArgs> _radNumericUpDown_PreviewExecuted;
        private RelayCommand<Extended.Windows.Controls.PreviewTextChangedEventArgs> _textBox_PreviewTextChanged;
        private RelayCommand<Extended.Windows.Controls.PreviewTextChangedEventArgs> _textBox_PreviewIntegerTextChanged;
        private RelayCommand<RadRangeBaseValueChangedEventArgs> _precision_ValueChanged;
        private RelayCommand<KeyboardFocusChangedEventArgs> _contentControl_GotKeyboardFocus;
        private RelayCommand<System.Windows.RoutedEventArgs> _contentControl_GotFocus;
        private RelayCommand<MouseWheelEventArgs> _radNumericUpDown_PreviewMouseWheel;
        private RelayCommand _findOpen;
        private RelayCommand _closeFindInGridCommand;
        private RelayCommand _findInGridCommand;

        private RelayCommand _findNextInGridCommand;

        private RelayCommand<System.Windows.RoutedEventArgs> _loaded_Window;
        private RelayCommand<MouseWheelEventArgs> _mouseWheel;
        private RelayCommand<KeyEventArgs> _gridKeyDown;

        private RelayCommand<System.Windows.RoutedEventArgs> _textBoxInTree_LostFocus;
        private RelayCommand<System.Windows.RoutedEventArgs>
            _textBoxInTree_PreviewLostKeyboardFocus;
        private RelayCommand _helpCommand;
        /// <summary>
        /// Backing value for IsBusy, which is also set by AsyncOperationInit, AsyncOperationFinish
        /// and the branch-loading code.
        /// </summary>
        private bool _isBusy;
        private string _textFindInTree;
        private RelayCommand _scrollGoTop;
        private RelayCommand _scrollGoBottom;
        private RelayCommand _footNote_NewCommand;
        /// <summary>
        /// Lock taken by AsyncOperationFinish while it clears
        /// CurentAsyncOperationCancellationTokenSource.
        /// </summary>
        private readonly object _setIsBusyLock = new object();
        private RelayCommand _footNote_EditCommand;
        private RelayCommand _footNote_DeleteCommand;
        private RelayCommand _footNote_LinkCommand;
        private RelayCommand _footNote_UnLinkCommand;
        private RelayCommand _testIn;
        private RelayCommand _grLogCsv_InExcel;

        /// <summary>
        /// Комманда для открытий объединений в дерево
        /// </summary>
        private RelayCommand<TreeViewItem> _moveCommand;

        /// <summary>
        /// Какой текст показывать к footNote при редактировании
        /// </summary>
        private string _addFootNote_Text;

        private RelayCommand _addFootNote_CloseCommand;
        private RelayCommand _addFootNote_SaveCommand;
        private ObservableCollection<FootNote> _listFootNotes;
        private FootNote _addFootNote_SelectedItem;
        /// <summary>
        /// Признак редактирования footNote
        /// </summary>
        private bool flEdit_FootNote;
        #endregion        
        /// <summary>
        /// При закрытии если true то запрос на закрытие пакета.
        /// </summary>
        private bool _closePackageCommand_param = true;
        /// <summary>
        /// Visibility of the find panel; it starts hidden.
        /// </summary>
        private Visibility _visibility_Find = Visibility.Collapsed;
        /// <summary>
        /// Видимость Область добавления сноски
        /// </summary>
        private Visibility _addFootNoteVisibility = Visibility.Collapsed;

        /// <summary>
        /// Busy-indicator text. AsyncOperationFinish resets it to an empty string, and branch
        /// loading replaces it.
        /// </summary>
        private string _busyContent = "Идет загрузка...";
        /// <summary>
        /// Элемент из дерева для которого идет поиск
        /// </summary>
        private TreeViewItem _reportForSearch;
        /// <summary>
        /// Список элементов для которых идет поиск.
        /// </summary>
        private ObservableCollection<TreeViewItem> _reportsForSearch = new ObservableCollection<TreeViewItem>();
        /// <summary>
        /// Выбор для поиска отчета
        /// </summary>
        private bool _isReportSelected = true;

        /// <summary>
        /// Доступность кнопки Вперед
        /// </summary>
        private bool _isNextEnabled = true;
        /// <summary>
        /// Видимость скроллбара
        /// </summary>
        private Visibility _scrollVisible = Visibility.Collapsed;

        private bool NeedScroll = true;

        /// <summary>
        /// Список колонок которые показываются при выставленном флаге "показывать прошлый период"
        /// </summary>
        private System.Collections.Generic.List<GridViewDataColumn> PastPeriodColumns = new System.Collections.Generic.List<GridViewDataColumn>();

        private DateTime _lastCheckTime = DateTime.Now;

        private string _textMsgInfo_ForFind;
        /// <summary>
        /// Tracks whether the columns in PastPeriodColumns are already on the grid.
        /// </summary>
        private bool isPastPeriodsColumnsAdded;
        private PackageModel _package;
        private string _sourceData;
        private ObservableCollection<TreeViewItem> _gridTreeView;
        private TreeViewTaxonomyBuilder _builder;
        private TreeViewItem _currentTreeViewItem;
        private List<HycDimension> _axises;
        private ObservableCollection<AxisWithMembers> _axisesMembers;
        private ObservableCollection<PackageDateTime> _packageDateList;
        private SettingInfo _settings;
        private int _minimumScrollBar;
        private int _maximumScrollBar;
        private int _valueScrollBar;
        private ValueClass _currentValueClass;
        /// <summary>
        /// Timer that keeps trying to focus a tree row until WPF accepts the focus; it is set up in
        /// the constructor.
        /// </summary>
        private DispatcherTimer _timerForFocus;
        /// <summary>
        /// Row that the focus timer should select and focus. It is cleared once the row's Focus()
        /// call succeeds.
        /// </summary>
        private TreeViewItem _focusedElement;
        /// <summary>
        /// Row to bring into view after a collapse; the timer handles it once and then clears it.
        /// </summary>
        private TreeViewItem _focusedElementAfterCollapse;
        private ObservableCollection<LogLoadCsv> _lstLogLoadCsv;
        private ObservableCollection<CsvValuesSource> _lstValueCsv;
        private bool _isPinnedLog;
        private bool _isSelectedLog;
        private RadPane _radPaneLog;
        /// <summary>
        /// Flag read through GetIsBranchOpeningWhileSearchAsync and written through
        /// SetIsBranchOpeningWhileSearchAsync; it is set while a branch opens during a search.
        /// </summary>
        private bool isBranchOpeningWhileSearchAsync;
        /// <summary>
        /// Tree grid that this view model calls directly for focus, row lookup and scrolling rows
        /// into view. The focus timer, WindowClosing and CheckMaxCountOfLeafs need it to be set.
        /// </summary>
        private RadTreeListView _radTreeListView;
        private RadGridView _grLogCsv;
        private System.Windows.Controls.TextBox _txtFindInTree;
        private MainWindow _mainWindow;
        private WMM.Tapioca.XbrlDocument xbrlDoc;
        private bool _isSearchPanelActive;
        private bool _isProgrammExpand;

        #endregion
        #region свойства
        /// <summary>
        /// Выполняет действия после раскрытия или схлопывания в дереве.
        /// </summary>
        public GalaSoft.MvvmLight.Command.RelayCommand<object> RowIsExpandedChanged { get; private set; }

        /// <summary>
        /// Выполняет действия после раскрытия или схлопывания в дереве.
        /// </summary>
        public GalaSoft.MvvmLight.Command.RelayCommand<object> RowIsExpandedChanging { get; private set; }


        /// <summary>
        /// Свойство, при нажатии вниз в дереве фактов.
        /// </summary>
        public RelayCommand KeyDownEventCommand { get; private set; }


        /// <summary>
        /// Элемент из дерева для которого идет поиск
        /// </summary>
        public TreeViewItem ReportForSearch
        {
            // Returns the stored node as is, without checking it.
            get
            {
                return _reportForSearch;
            }

            set
            {
                _reportForSearch = value;
                // A null value only clears the stored node. A non-null one also becomes the
                // current node and marks the next search as the first one in this report.
                if (_reportForSearch != null)
                {
                    CurrentTreeViewItem = _reportForSearch;
                    FirstSearchInThisReport = true;
                }
                RaisePropertyChanged("ReportForSearch");
                // CurrentTreeViewItem is raised here too, because its value may have been replaced
                // above.
                RaisePropertyChanged("CurrentTreeViewItem");
            }
        }

        /// <summary>
        /// Список элементов для которых идет поиск.
        /// </summary>
        public ObservableCollection<TreeViewItem> ReportsForSearch
        {
            get
            {
                return _reportsForSearch;
            }

            set
            {
                _reportsForSearch = value;
                RaisePropertyChanged("ReportsForSearch");
            }
        }

        /// <summary>
        /// Доступность кнопки найти в тулбаре
        /// </summary>
        public bool IsSearchEnabled
        {
            get
            {
                // Derived from Package and has no backing field, so searching is enabled only
                // while a package is loaded.
                return Package != null;
            }
        }

        /// <summary>
        /// Token source for a normal branch opening; OnRowIsExpandedChanged replaces it on each
        /// opening.
        /// </summary>
        internal CancellationTokenSource TokenSourceForBranch { get; private set; }

        /// <summary>
        /// Token source for setting a filter from fact data.
        /// </summary>
        internal CancellationTokenSource TokenSourceForSetFilterForFactData { get; private set; }

        /// <summary>
        /// Token source for a branch opened while a search is running; OnRowIsExpandedChanged sets
        /// it instead of TokenSourceForBranch.
        /// </summary>
        internal CancellationTokenSource TokenSourceForBranchWhileSearch { get; private set; }

        /// <summary>
        /// Операция асинхронного поиска.
        /// </summary>
        internal CancellationTokenSource TokenSourceForSearch { get; private set; }

        /// <summary>
        /// Операция асинхронного добавления измерений.
        /// </summary>
        internal CancellationTokenSource TokenSourceForAddMembers { get; private set; }

        /// <summary>
        /// Операция асинхронной загрузки значения факта при редактировании
        /// </summary>
        internal CancellationTokenSource TokenSourceForLoadValue { get; private set; }

        /// <summary>
        /// Операция экспорта таксономии в Эксель
        /// </summary>
        internal CancellationTokenSource TokenSourceForExportToExcel { get; private set; }

        /// <summary>
        /// Name of the running operation, used in the error message when a second operation is
        /// started. AsyncOperationFinish resets it to an empty string.
        /// </summary>
        internal string CurrentAsyncOperation { get; private set; }

        /// <summary>
        /// Message shown to ask the user to confirm aborting the running operation; it is cleared
        /// when the operation finishes.
        /// </summary>
        internal string CurrentAsyncOperationAbortConfirmationMessage { get; private set; }

        // ReSharper disable once PossibleNullReferenceException
        internal CancellationTokenSource CurentAsyncOperationCancellationTokenSource { get; private set; }

        /// <summary>
        /// Starts the single tracked operation: it records its name and abort message, creates a
        /// new token source and sets IsBusy. It must be matched by AsyncOperationFinish, or every
        /// later call will throw.
        /// </summary>
        internal void AsyncOperationInit(string operationName, string abortConfirmation)
        {
            // Only one operation at a time. A non-null source means the previous one has not
            // finished, so the call throws and leaves the running operation untouched.
            if (CurentAsyncOperationCancellationTokenSource != null)
            {
                throw new Exception("В данный момент уже выполняется другая операция (\"" + CurrentAsyncOperation + "\")");
            }
            this.CurrentAsyncOperation = operationName;
            this.CurrentAsyncOperationAbortConfirmationMessage = abortConfirmation;
            this.CurentAsyncOperationCancellationTokenSource = new CancellationTokenSource();
            IsBusy = true;           
        }

        /// <returns> Была ли отменена операция (информация для прерваной операции).</returns>
        internal bool AsyncOperationFinish()
        {
            // ReSharper disable once PossibleNullReferenceException
            if (CurentAsyncOperationCancellationTokenSource != null)
            {
                // The cancellation state is read before the source is disposed, because the source
                // cannot be relied on after Dispose.
                var res = CurentAsyncOperationCancellationTokenSource.IsCancellationRequested;
                BusyContent = "";
                CurrentAsyncOperation = "";
                CurrentAsyncOperationAbortConfirmationMessage = "";
                // The source is disposed first and set to null under _setIsBusyLock, so code
                // holding that lock never sees a disposed source half-cleared. IsBusy drops only
                // after that.
                CurentAsyncOperationCancellationTokenSource.Dispose();
                lock (_setIsBusyLock)
                {
                    CurentAsyncOperationCancellationTokenSource = null;
                }
                IsBusy = false;
                return res;
            }
            // Returns false when no operation is running, so calling it twice is harmless and
            // reports no cancellation.
            return false;
        }
        /// <summary>
        /// Признак что поиск прошёл до конца. 
        /// Действия зависят от контекста (с начала или с конца).
        /// </summary>
        public bool IsSearchEscaped { get; set; }

        public InstanceCreator InstanceCreatorField { get; set; }






        /// <summary>
        /// Свойство фокусировка на элементе дереве
        /// </summary>
        public TreeViewItem FocusedElement
        {
            get { return _focusedElement; }
            set
            {
                _focusedElement = value;
                RaisePropertyChanged("FocusedElement");
            }
        }


        /// <summary>
        /// Свойство фокусировка на элементе после схлопывания 
        /// </summary>
        public TreeViewItem FocusedElementAfterCollapse
        {
            get { return _focusedElementAfterCollapse; }
            set
            {
                _focusedElementAfterCollapse = value;
                RaisePropertyChanged("FocusedElementAfterCollapse");
            }
        }


        /// <summary>
        /// Search mode that finds reports. It shares _isReportSelected with IsFactSelected, so the
        /// two are always opposites.
        /// </summary>
        public bool IsReportSelected
        {
            get { return _isReportSelected; }
            set
            {
                // Assigning the same value again does nothing, so the search message and results
                // survive.
                if (_isReportSelected != value)
                {
                    _isReportSelected = value;
                    TextMsgInfo_ForFind = "";
                    if (!_isReportSelected)
                    {
                        IsNextEnabled = false;
                    }
                    else
                    {
                        IsNextEnabled = true;
                    }
                    // ReportsForSearch is bound to the view, so it is cleared synchronously on the
                    // UI dispatcher. This lets the setter be called from a worker thread.
                    Application.Current.Dispatcher.Invoke(new Action(() => { ReportsForSearch.Clear(); }));
                    RaisePropertyChanged("IsReportSelected");
                    // Both mode properties and IsNextEnabled are raised, because one field backs
                    // both modes and this setter can change IsNextEnabled.
                    RaisePropertyChanged("IsFactSelected");
                    RaisePropertyChanged("IsNextEnabled");
                }
            }
        }


        /// <summary>
        /// Whether "Next" can be used. It is turned off in fact mode and turned on again when
        /// report mode is chosen through IsReportSelected.
        /// </summary>
        public bool IsNextEnabled
        {
            get { return _isNextEnabled; }
            set
            {
                if (_isNextEnabled != value)
                {
                    _isNextEnabled = value;
                    RaisePropertyChanged("IsNextEnabled");
                }
            }
        }

        /// <summary>
        /// Inverse view of _isReportSelected. For example, setting it to true while report mode is
        /// on stores false, clears the message and results, and turns off "Next".
        /// </summary>
        public bool IsFactSelected
        {
            get { return !_isReportSelected; }
            set
            {
                // Compares against the inverted value, so a call that would not change the mode
                // does nothing.
                if (_isReportSelected != !value)
                {
                    _isReportSelected = !value;
                    TextMsgInfo_ForFind = "";
                    // In this setter, "Next" is only ever turned off. Going back to report mode
                    // here leaves IsNextEnabled as it was.
                    if (!_isReportSelected)
                    {
                        IsNextEnabled = false;
                    }
                    Application.Current.Dispatcher.Invoke(new Action(() => { ReportsForSearch.Clear(); }));
                    RaisePropertyChanged("IsFactSelected");
                    RaisePropertyChanged("IsReportSelected");
                    RaisePropertyChanged("IsNextEnabled");
                }
            }
        }

        

        public ValidationLogControlViewModel ValidationLogControlVM { get; private set; }
        public PeriodCompareLogControlViewModel PeriodCompareLogControlVM { get; private set; }

        /// <summary>
        /// While true, the RowIsExpandedChanging and RowIsExpandedChanged commands cannot execute.
        /// Code that expands rows itself sets it, so its expansions skip the user-expansion
        /// handling.
        /// </summary>
        public bool IsProgrammExpand
        {
            get { return _isProgrammExpand; }
            set
            {
                _isProgrammExpand = value;
                RaisePropertyChanged(() => IsProgrammExpand);
            }
        }
        #endregion


        #region Конструктор
        /// <summary>
        /// Runs under a single catch: any failure is shown in a message box and clears IsBusy, and
        /// the view model is left half set up.
        /// </summary>
        public MainViewModel()
        {
            try
            {
				Welverio.CB.XBRL_Converter.Log.Logger.Log.Error("тест записи в лог Error", new Exception("тест записи в лог Exception"));
				// Gives the Telerik controls their localized strings from the Eng_Ru resources;
				// this must happen before those controls are created.
				Telerik.Windows.Controls.LocalizationManager.Manager = new LocalizationManager
                {
                    ResourceManager = Localization.Eng_Ru.ResourceManager
                };

                ValidationLogControlVM = new ValidationLogControlViewModel();
                // A header click in either log panel goes to ProcessFactToTreeViewItemLink, which
                // links a logged fact to its node in the tree.
                ValidationLogControlVM.OnTableHeaderClick += ProcessFactToTreeViewItemLink;
                PeriodCompareLogControlVM = new PeriodCompareLogControlViewModel();
                PeriodCompareLogControlVM.OnTableHeaderClick += ProcessFactToTreeViewItemLink;

                // The canExecute lambda reads IsProgrammExpand, so expansions made by the program
                // do not start branch loading or leaf-count checks.
                RowIsExpandedChanged = new GalaSoft.MvvmLight.Command.RelayCommand<object>(OnRowIsExpandedChanged
                    , obj => !IsProgrammExpand);

                RowIsExpandedChanging = new GalaSoft.MvvmLight.Command.RelayCommand<object>(OnRowIsExpandedChanging
                    , obj => !IsProgrammExpand);

                KeyDownEventCommand = new RelayCommand(KeyDownEventCommandExecute);

                // Settings are read before the package is reset and before the update check runs.
                GetLocalProgramSettings();

                Package = null;


                // The update directory in Temp is cleared before the automatic update check.
                UpdateSettingsWindowViewModel.ClearUpdateDirectory(); //очищаем папку в Temp
                UpdateSettingsWindowViewModel.AutoUpdateSoftware();


                // The interval is 500000 ticks of 100 ns, which is 50 ms between focus attempts.
                _timerForFocus = new DispatcherTimer {Interval = new TimeSpan(500000)};

                // The timer keeps ticking until a row takes focus. Row containers may not exist
                // yet right after an expansion, so each tick tries again.
                _timerForFocus.Tick += (a, c) =>
                {
                    if (FocusedElementAfterCollapse != null)
                    {
                        // Brings the node into view once, relative to the current node, and then
                        // clears the request so later ticks skip this step.
                        _radTreeListView.ExpandItemIntoViewForSearch(FocusedElementAfterCollapse, CurrentTreeViewItem);
                        FocusedElementAfterCollapse = null;
                    }

                    if (FocusedElement != null)
                    {
                        // The node becomes current on every tick until its row container exists
                        // and accepts focus.
                        CurrentTreeViewItem = FocusedElement;

                        var row = _radTreeListView.GetRowForItem(FocusedElement);
                        if (row != null && row.Focus())
                        {
                            // Stops only when focus succeeds. If GetRowForItem returns null or
                            // Focus() fails, the timer keeps running.
                            _timerForFocus.Stop();
                            FocusedElement = null;
                        }
                    }
                };


                
            }
            catch (Exception e)
            {
                // IsBusy is cleared so a failed start does not leave the busy indicator stuck on.
                IsBusy = false;
                MessageBox.Show(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive),
                    "Причина : \r\n" +
                    e.Message, "Ошибка!", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        #endregion
               
        private void KeyDownEventCommandExecute()
        {
        }

        /// <summary>
        /// Each read of this property creates a new command, which is bound to the window's Closing
        /// event. Setting args.Cancel to true keeps the window open.
        /// </summary>
        public RelayCommand<CancelEventArgs> WindowClosing
        {
            get
            {
                return new RelayCommand<CancelEventArgs>(args =>
                {


                    // Keyboard focus is moved to the tree grid before any dialog is shown.
                    _radTreeListView.Focus();
                    // With no active window, the dialogs below are owned by MainWindow. Otherwise
                    // they are owned by the active window; the logic is the same in both branches.
                    Window window = Application.Current.Windows.OfType<Window>()
                      .SingleOrDefault(x => x.IsActive);
                    if (window == null)
                    {
                        if (MessageBox.Show(MainWindow, "Вы уверены, что хотите выйти из программы?",
                            "Завершение работы", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                        {
                            // Answering No to the exit question cancels the close, and the package
                            // is not checked.
                            args.Cancel = true;
                        }
                        else
                        {
                            if (Package != null)
                            {
                                // The user is asked to save only when the package or the tree has
                                // unsaved changes.
                                if (Package.ChangesInPackageWereMade || Package.ChangesInTreeWereMade)
                                {
                                    var res = MessageBox.Show(MainWindow, String.Format("Пакет \"{0}\" не сохранен, сохранить? ", Package.Name), "Сохранение пакета",
                                        MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);

                                    // Yes saves and closes, No closes without saving, and Cancel
                                    // keeps the window open. Closing any other way returns a
                                    // result this switch does not handle, so args.Cancel keeps its
                                    // value.
                                    switch (res)
                                    {
                                        case MessageBoxResult.Yes:
                                            SavePackageCommandExecute();
                                            args.Cancel = false;
                                            break;
                                        case MessageBoxResult.No:
                                            args.Cancel = false;
                                            break;
                                        case MessageBoxResult.Cancel:
                                            args.Cancel = true;
                                            break;
                                    }
                                }
                                else
                                {
                                    args.Cancel = false;
                                }
                            }
                            else
                            {
                                args.Cancel = false;
                            }
                        }
                        // Returns so that the branch for an active window below does not ask the
                        // same questions again.
                        return;
                    }
                    // The exit dialog is owned by the active window. Note that this window may be
                    // a child window, not the main one.
                    if (MessageBox.Show(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive),
                            "Вы уверены, что хотите выйти из программы?",
                            "Завершение работы", MessageBoxButton.YesNo, MessageBoxImage.Question) !=
                        MessageBoxResult.Yes)
                    {
                        args.Cancel = true;
                    }
                    else
                    {


                        if (Package != null)
                        {
                            if (Package.ChangesInPackageWereMade || Package.ChangesInTreeWereMade)
                            {
                                var res = MessageBox.Show(Application.Current.Windows.OfType<Window>()
                                    .SingleOrDefault(x => x.IsActive),
                                    String.Format("Пакет \"{0}\" не сохранен, сохранить? ", Package.Name), "Сохранение пакета",
                                    MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);

                                switch (res)
                                {
                                    case MessageBoxResult.Yes:
                                        SavePackageCommandExecute();
                                        args.Cancel = false;
                                        break;
                                    case MessageBoxResult.No:
                                        args.Cancel = false;
                                        break;
                                    case MessageBoxResult.Cancel:
                                        args.Cancel = true;
                                        break;
                                }
                            }
                            else
                            {
                                args.Cancel = false;
                            }
                        }
                        else
                        {
                            args.Cancel = false;
                        }


                    }

                });
            }
        }

        /// <summary>
        /// Offers to save a changed package with only Yes and No, so the caller cannot cancel. The
        /// dialog is owned by the active window, or has no owner if no window is active.
        /// </summary>
        public void CheckWorkPackage()
        {
            if (Package != null)
            {
                if (Package.ChangesInPackageWereMade || Package.ChangesInTreeWereMade)
                {
                    if (MessageBox.Show(Application.Current.Windows.OfType<Window>()
                      .SingleOrDefault(x => x.IsActive),
                        String.Format("Пакет \"{0}\" не сохранен, сохранить? ", Package.Name), "Сохранение пакета",
                        MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                    {
                        SavePackageCommandExecute();
                    }
                }
            }
        }

        public void OnRowIsExpandedChanging(object obj)
        {
            // The same argument object is used both as RowCancelEventArgs, to allow cancelling,
            // and as RowEventArgs, to get the row's item.
            var cancelArgs = (Telerik.Windows.Controls.GridView.RowCancelEventArgs) obj;
            var item = (TreeViewItem)((Telerik.Windows.Controls.RadRowItem) (((RowEventArgs) obj).Row)).Item;
            // Checked only when the row is about to expand. Collapsing never counts leaves.
            if (!item.IsExpanded)
            {
                // The Boolean result is not used here; the expansion is cancelled only through
                // cancelArgs.
                CheckMaxCountOfLeafs(cancelArgs, item);
            }            
        }

        /// <summary>
        /// Opens a branch the user expanded whose children are not built yet (such a node refuses
        /// to expand, see TreeViewItem.IsExpanded). The children are built in the background on a
        /// copy of the node, under a token that Esc cancels, then moved onto the node, which is
        /// expanded. A node of typed members, and a branch opened during a search, have their own
        /// token and flag. One branch opens at a time.
        /// </summary>
        public async void OnRowIsExpandedChanged(object obj)
        {
            // The node is taken from the row's item, so only rows bound to TreeViewItem are
            // supported.
            var item = (TreeViewItem)((Telerik.Windows.Controls.RadRowItem)(((RowEventArgs)obj).Row)).Item;
            // Filled nodes need no loading, and a collapsed line item is not loaded. While any of
            // the three loading flags is set, a second request is dropped.
            if (item.IsNodeFilled || (item.IsLineItem && !item.IsExpanded)
                || IsBranchOpeningAsync || IsBranchWithTypedMembersOpeningAsync || GetIsBranchOpeningWhileSearchAsync())
            {
                return;
            }

            // A search takes priority, then typed-member nodes, then ordinary branches. Only the
            // token source and flag of the chosen kind are set.
            var tokenSource = new CancellationTokenSource();
            if (IsSearchGoing)
            {
                TokenSourceForBranchWhileSearch = tokenSource;
                SetIsBranchOpeningWhileSearchAsync(true);
            }
            else if (item.IsNodeForTypedMembers)
            {
                TokenSourceForAddMembers = tokenSource;
                IsBranchWithTypedMembersOpeningAsync = true;
            }
            else
            {
                TokenSourceForBranch = tokenSource;
                IsBranchOpeningAsync = true;
            }
            IsBusy = true;
            BusyContent = "Загрузка ветки...";
            try
            {
                // Children are built on a copy in a worker task, and after the await the results
                // are moved onto the node the view is bound to.
                var itemCopy = CreateCopyOfNode(item);
                // The await returns to the captured context, so when called from the UI thread,
                // CopyChildrenToOriginalItem and IsExpanded run on that thread.
                await System.Threading.Tasks.Task.Factory.StartNew(() => itemCopy.ReLoadChildrenNode(Builder, tokenSource.Token));
                CopyChildrenToOriginalItem(item, itemCopy);
                // The row is expanded only if building finished and marked the node filled. If
                // building was cancelled or left the node unfilled, the row stays collapsed.
                if (item.IsNodeFilled)
                {
                    item.IsExpanded = true;
                }
            }
            catch (Exception ex)
            {
                // Any exception from building or copying is logged and not shown. The finally
                // block still clears the busy state.
                Logger.Log.Error(nameof(OnRowIsExpandedChanged), ex);
            }
            finally
            {
                // All three flags are reset whichever one was set. This is safe because the guard
                // above lets only one branch open at a time.
                IsBranchOpeningAsync = false;
                IsBranchWithTypedMembersOpeningAsync = false;
                SetIsBranchOpeningWhileSearchAsync(false);
                IsBusy = false;
            }
        }

        /// <summary>
        /// Returns true for any node that is not a filter node, and for a filter node whose
        /// member-leaf count is between 1 and Builder.MaxCountOfLeafs. Otherwise it collapses the
        /// node, cancels the expansion, offers to set up filters, and returns true only if the user
        /// saved a new filter.
        /// </summary>
        private bool CheckMaxCountOfLeafs(Telerik.Windows.Controls.GridView.RowCancelEventArgs cancelArgs,
            TreeViewItem item)
        {
            if (item.IsNodeForFilter)
            {
                // The filter is rebuilt from the hypercube definition each time, and the key joins
                // Href with the extended link role. The result replaces FilteredDimensions on the
                // node.
                var hyperCubeFilter = Welverio.CB.XBRL_Converter.Model.HyperCubeFilter.BuildByDefinition(item.MyHyperCube, Builder,
                    item.Href + item.MyDefinition.ExtendedLinkRole, default(CancellationToken), item.MyDefinition.ExtendedLinkRole);
                item.FilteredDimensions = hyperCubeFilter.GetHyperCubeFilter();
                var countLeafs = TreeViewTaxonomyBuilder.CountNumOfMemberLeafs(item.FilteredDimensions);
                // Example: with a limit of 1000, a count of 5000 or a count of 0 is rejected, and
                // a count of 300 passes.
                if ((countLeafs > Builder.MaxCountOfLeafs) || (countLeafs == 0))
                {
                    item.IsExpanded = false;

                    if (cancelArgs != null)
                    {
                        cancelArgs.Cancel = true;
                    }


                    var msg = "";
                    var strCountLeafs = countLeafs.ToString();
                    // A count equal to TreeViewTaxonomyBuilder.MaxCount is shown as text instead
                    // of as a number.
                    if (countLeafs == Welverio.CB.XBRL_Converter.Xbrl_Handle.TreeViewTaxonomyBuilder.MaxCount)
                    {
                        strCountLeafs = "более 1 000 000";
                    }

                    if (countLeafs > Builder.MaxCountOfLeafs)
                    {
                        msg = "Куб содержит " + strCountLeafs + " аналитических разрезов. Установлено ограничение "
                          + Builder.MaxCountOfLeafs + " аналитических разрезов. Выполнить настройку фильтров?";
                    }                    
                    if (countLeafs == 0)
                    {
                         msg = "Не заполнены или не выбраны в фильтрах значения открытого измерения. Выполнить настройку?";
                    }

                    // Written inside the dispatcher lambda. Invoke is synchronous, so the value is
                    // final when it is returned below.
                    var resFilterSetting = false;

                    // The dialog and filter window are shown through the dispatcher, so this
                    // method can be called from a worker thread.
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        if (MessageBox.Show(msg, "Настройка фильтров", MessageBoxButton.YesNo,
                            MessageBoxImage.Question) == MessageBoxResult.Yes)
                        {
                            // Opens the filter window for this node and tree; it returns true when
                            // the filter setup was confirmed.
                            if (OpenFilterTreeListCommandExecuteBool(new object[] { item, _radTreeListView }))
                            {
                                resFilterSetting = true;
                                    //  пересчитываем число членов измерений, т.к. настройка могла быть сделана, но закрыта кнопкой "Отменить изменения" (при закрытии выполняется item.FilteredDimensions = old_filteredValues)
                                    hyperCubeFilter =
                                    Welverio.CB.XBRL_Converter.Model.HyperCubeFilter.BuildByDefinition(item.MyHyperCube, Builder,
                                item.Href + item.MyDefinition.ExtendedLinkRole, default(CancellationToken), item.MyDefinition.ExtendedLinkRole);
                                item.FilteredDimensions = hyperCubeFilter.GetHyperCubeFilter();
                            }
                        }
                    }));
                    return resFilterSetting;
                }
            }
            return true;
        }

        /// <summary>
        /// Copies the metadata built on the copy onto the node bound to the view, then moves the
        /// copy's children over. It must run on the thread that owns the bound collection.
        /// </summary>
        private static void CopyChildrenToOriginalItem(TreeViewItem item, TreeViewItem itemCopy)
        {
            item.MyTaxonomy = itemCopy.MyTaxonomy;
            item.MyDefinition = itemCopy.MyDefinition;
            item.MyPresentationBO = itemCopy.MyPresentationBO;
            item.MyHyperCube = itemCopy.MyHyperCube;
            item.IsNodeFilled = itemCopy.IsNodeFilled;
            item.IsBuiltByDefinitionBoundToPresentation = itemCopy.IsBuiltByDefinitionBoundToPresentation;
            item.IsTable = itemCopy.IsTable;
            item.IsMember = itemCopy.IsMember;
            item.ElementInTaxonomy = itemCopy.ElementInTaxonomy;
            item.FilteredDimensions = itemCopy.FilteredDimensions;
            item.DimensionHref = itemCopy.DimensionHref;
            item.AxisesHrefsAlreadyBuilt = itemCopy.AxisesHrefsAlreadyBuilt;
            item.ShouldCheckExclusionsWhileAddingDomains = itemCopy.ShouldCheckExclusionsWhileAddingDomains;
            item.HycElements = itemCopy.HycElements;
            item.TypedDomainRef = itemCopy.TypedDomainRef;
            item.TypedDomainRefNmsp = itemCopy.TypedDomainRefNmsp;
            item.IsDefaultMember = itemCopy.IsDefaultMember;
            // The old children are cleared first, so children are never duplicated when a node is
            // loaded again.
            item.Children.Clear();
            foreach (var child in itemCopy.Children)
            {
                item.Children.Add(child);
                // Each child is re-parented to the original node, so walking up the tree reaches
                // the bound node and not the copy, which is no longer used.
                child.Parent = item;
            }
        }
    }
}
