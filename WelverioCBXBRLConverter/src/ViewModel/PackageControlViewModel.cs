/*
 * Backs the dialog that creates a new XBRL package or edits the name, folder, OGRN, taxonomy
 * version, entry point and reporting period of the current one. The available versions come from
 * the application configuration. Entry points and a four-level report tree come from XML files
 * under the executable's Taxonomies folder, and picking a tree node fills in the dates and the
 * entry point. Input is checked through the IDataErrorInfo indexer and through the apply command's
 * CanExecute. Applying writes everything into the Package of the MainViewModel found through
 * ServiceLocator. For an edited package it also moves XBRL facts to contexts with the new dates
 * and relocates files, then calls SuccessAction; cancelling calls RejectAction.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Diwen.Xbrl;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using CommonInfrastructure;
using CommonServiceLocator;
using Microsoft.Win32;
using Welverio.CB.XBRL_Converter.Config;
using Welverio.CB.XBRL_Converter.Helpers;
using Welverio.CB.XBRL_Converter.Log;
using Welverio.CB.XBRL_Converter.Model;
using Welverio.CB.XBRL_Converter.View;
using TaxonomyReader;
using Welverio.CB.XBRL_Converter.Xbrl_Handle;

namespace Welverio.CB.XBRL_Converter.ViewModel
{
    /// <summary>
    /// The string indexer below implements IDataErrorInfo, so bound fields can show a message per
    /// property. ViewModelBase supplies the RaisePropertyChanged calls used by every setter.
    /// </summary>
    public class PackageControlViewModel : ViewModelBase, IDataErrorInfo
    {
        private string _packageName;
        private string _packageFolderPath;
        private DateTime? _startDate;
        private DateTime? _endDate;
        private string _version;
        private string _xsdPointEntryName;
        private string _ogrnValue;
        /// <summary>
        /// Backs Index, whose text becomes ReportPeriodTypeNumber only when the entry point's
        /// period type matches none of the named codes handled in the apply method.
        /// </summary>
        private int? _index;
        private int? _year;
        private DateTime? _commonDate;
        /// <summary>
        /// Holds the entry point that the apply step writes into the package. It is set by the tree
        /// selection, by GetEntryPointList, or from the package in edit mode.
        /// </summary>
        private EntryPoint _currentEntryPoint;
        private ObservableCollection<EntryPoint> _entryPoints;
        private ItemListTaxomInfo _currentTaxonomInfo;
        private ObservableCollection<ItemListTaxomInfo> _taxomInfoList;
        /// <summary>
        /// Both callbacks are assigned by the hosting window. The apply method ends by calling
        /// SuccessAction without a null check, so the host must assign it before the command can
        /// run.
        /// </summary>
        private Action _rejectAction;
        private Action _successAction;

        /// <summary>
        /// Characters rejected in a package name by the indexer; the colon and backslash are
        /// included because a name is a single path segment.
        /// </summary>
        private static List<string> prohibitedSigns = new List<string>
        {
            "*", "|", "<", ">", "?", "/", "\"", ":", @"\"
        };
        /// <summary>
        /// Same list as for names but without the colon and backslash, so a drive prefix and
        /// directory separators in a folder path pass validation.
        /// </summary>
        private static List<string> prohibitedSignsForDirectoryPath = new List<string>
        {
            "*", "|", "<", ">", "?", "/", "\""
        };

        private RelayCommand _applyPackageNameCommand;
        private RelayCommand _cancelPackageNameCommand;
        private RelayCommand _selectedPackagePathFolderCommand;
        private RelayCommand _selectedXsdPointEntryCommand;
        private RelayCommand<TextCompositionEventArgs> _textCompositionEventArgs_Name;
        /// <summary>
        /// Directory of the executing assembly; every taxonomy path is built under its Taxonomies
        /// subfolder. While it is null, LoadTreeEntryPoints does nothing.
        /// </summary>
        private string workFolder;
        /// <summary>
        /// False in edit mode, so the version of an existing package cannot be switched in the
        /// dialog.
        /// </summary>
        private bool _taxomInfoList_IsEnabled = true;

        /// <summary>
        /// __isNew chooses between a blank form and a form filled from the parent's current
        /// package. Any exception is logged and swallowed, which can leave the instance only partly
        /// initialised.
        /// </summary>
        public PackageControlViewModel(bool __isNew)
        {
            try
            {
                _isNew = __isNew; //Создание нового пакета = true / Изменение параметров пакета = false

                #region Заполнение начальными значениями
                // Property setters here have side effects, so order matters. Setting Year runs
                // LoadTreeEntryPoints, which returns early because CurrentTaxonomInfo is still
                // null. GetTaxonomyList then picks a version, and that setter loads the entry
                // points and the tree.
                if (_isNew)
                {
                    PackageName = string.Empty;
                    PackageFolderPath = string.Empty;
                    StartDate = null;
                    EndDate = null;
                    workFolder = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                    Year = DateTime.Now.Year;
                    CurrentEntryPoint = null;
                    EntryPoints = new ObservableCollection<EntryPoint>();
                    CurrentTaxonomInfo = null;
                    TaxomInfoList = new ObservableCollection<ItemListTaxomInfo>();
                    GetTaxonomyList();
                    // Keeps the version selector enabled for new packages.
                    TaxomInfoList_IsEnabled = true;
                    
                    // The OGRN is prefilled only when the settings ask for it; PackageFolderPath
                    // is reset to empty whenever settings exist.
                    var parentModel = ServiceLocator.Current.GetInstance<IMainViewModel>() as MainViewModel;
                    if (parentModel != null && parentModel.Settings != null)
                    {
                        PackageFolderPath = "";                       
                        if (parentModel.Settings.IsSaveOGRN)
                        {
                            this.OgrnValue = parentModel.Settings.OgrnValue;
                        }
                    }                    
                }
                else //Если пакет - старый, заполняем соответствующие значения, исходя из заполненного пакета
                {
                    // In edit mode every field is taken from the package already loaded in the
                    // parent view model.
                    var parentModel = ServiceLocator.Current.GetInstance<IMainViewModel>() as MainViewModel;
                    if (parentModel != null && parentModel.Settings != null)
                    {
                        OgrnValue = parentModel.Package.OgrnValue;
                        PackageName = parentModel.Package.Name;
                        PackageFolderPath = parentModel.Package.PathForPackage;
                        // _entryPointForEditPackage must be set before any tree load. With it set,
                        // LoadTreeEntryPoints keeps only the package's NFO type, report type and
                        // period type, and GetEntryPointList keeps this entry point instead of
                        // choosing the first one.
                        CurrentEntryPoint = _entryPointForEditPackage = parentModel.Package.EntryPoint;
                        #region Запоняем блок временных периодов анкеты

                        // workFolder is still null at this point, so the tree load started by the
                        // Year setter returns at once. The real load happens after workFolder is
                        // set and a version is chosen below.
                        Year = parentModel.Package.CurrentContextPeriod.StartDate.Year;
                        StartDate = parentModel.Package.CurrentContextPeriod.StartDate;
                        EndDate = parentModel.Package.CurrentContextPeriod.EndDate;

                        #endregion
                        TaxomInfoList = new ObservableCollection<ItemListTaxomInfo>();
                        workFolder = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                        GetTaxonomyList();
                        // Replaces the default version chosen by GetTaxonomyList with the
                        // package's own version, and the setter reloads entry points and tree for
                        // it. If that version is not in the list the result is null, and the path
                        // built on the next line throws into the constructor's catch.
                        CurrentTaxonomInfo = TaxomInfoList.Where(f => f.Ver == parentModel.Package.Version).FirstOrDefault();
                        TaxomInfoList_IsEnabled = false;
                        // Version and PathToXsd are joined by plain string concatenation before
                        // Path.Combine, so PathToXsd supplies its own leading separator.
                        XsdPointEntryName = Path.Combine(workFolder, "Taxonomies", parentModel.Package.Version + this.CurrentEntryPoint.PathToXsd);
                        // Marks the tree node that corresponds to the package's saved period so
                        // the dialog opens on it.
                        SetSelectedReportPeriod(ItemsNFOTypes, _entryPointForEditPackage.ReportPeriodType,
                                                   parentModel.Package.CurrentContextPeriod.StartDate, parentModel.Package.CurrentContextPeriod.EndDate
                                                );
                    }

                    // Описание текущего расположения пакета, передаем по всему сценарию выполнения программы
                    _oldDir = PackageFolderPath;
                }
                #endregion

            }
            catch (Exception ex)
            {
                // Construction errors only reach the log; the dialog still opens with whatever
                // fields were set before the failure.
                Welverio.CB.XBRL_Converter.Log.Logger.Log.Error("PackageControlViewModel", ex);
            }
        }

        #region Методы и переменные для Дерева отчетов

        /// <summary>
        /// Builds the report tree NFOType, ReportType, ReportPeriodType and ReportPeriod from the
        /// version's entry_point.xml through EntryPointLink. It needs both workFolder and
        /// CurrentTaxonomInfo. In edit mode each level is filtered to the package's entry point,
        /// and period types also keep the "mods" node. It runs again on every version or year
        /// change.
        /// </summary>
        private void LoadTreeEntryPoints()
        {
            if (workFolder != null && CurrentTaxonomInfo != null)
            {
                // Keeps Version in step with the selected taxonomy, because the file path below is
                // built from Version.
                if (CurrentTaxonomInfo.Ver != Version)
                {
                    Version = CurrentTaxonomInfo.Ver;
                }

                // This file sits directly in the version folder, while GetEntryPointList reads one
                // under META-INF.
                EntryPointLink link = new EntryPointLink {PathEntryPointUnion_xml = workFolder + "\\Taxonomies\\" + Version + "\\entry_point.xml"};

                ItemsNFOTypes = new ObservableCollection<NFOType>
                                    (_entryPointForEditPackage != null ? link.GetNFOTypes().Where(f => f.Id == _entryPointForEditPackage.NFOType) : link.GetNFOTypes());
                foreach (NFOType nft in ItemsNFOTypes)
                {
                    // The filter uses the stored edit entry point, not CurrentEntryPoint, so later
                    // tree selections do not narrow the tree.
                    nft.ReportTypes = new List<ReportType> (_entryPointForEditPackage == null ? link.GetReportType(nft) : link.GetReportType(nft).Where (f => f.Id == _entryPointForEditPackage.ReportType));
                    foreach (ReportType rt in nft.ReportTypes)
                    {
                        rt.ReportPeriodTypes = new List<ReportPeriodType>(_entryPointForEditPackage == null ? link.GetReportPeriodType(nft, rt) : link.GetReportPeriodType(nft, rt).Where(f => (f.Id == _entryPointForEditPackage.ReportPeriodType || f.Id == "mods")));
                        foreach (ReportPeriodType rpt in rt.ReportPeriodTypes)
                        {
                            // Periods are generated for the current Year, which is why changing
                            // Year rebuilds the whole tree.
                            var reportPeriodes = new List<ReportPeriod>(link.GetReportPeriod(rpt, Year));
                            for (int i = 0; i < reportPeriodes.Count; i++)
                            {
                                ReportPeriod repPer = reportPeriodes[i];
                                // Removing before adding leaves exactly one subscription on each
                                // period, even if the same object is returned by an earlier load.
                                repPer.PropertyChanged -= Rp_PropertyChanged;
                                repPer.PropertyChanged += Rp_PropertyChanged;
                            }
                            rpt.ReportPeriodes = reportPeriodes;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Marks as selected the period in the tree that matches the saved period type and dates.
        /// It throws ArgumentNullException for an empty type code or a null collection.
        /// </summary>
        private void SetSelectedReportPeriod(ObservableCollection<NFOType> itemsNFOTypes, 
                                             string reportPeriodType, DateTime startDate, DateTime endDate)
        {
            if (string.IsNullOrEmpty(reportPeriodType))
            {
                throw new ArgumentNullException("reportPeriodType");
            }
            if (itemsNFOTypes == null)
            {
                throw new ArgumentNullException("itemsNFOTypes");
            }
            foreach (NFOType nft in ItemsNFOTypes)
            {
                foreach (ReportType rt in nft.ReportTypes)
                {
                    foreach (ReportPeriodType rpt in rt.ReportPeriodTypes)
                    {
                        // Nodes with the id "mods" match whatever the saved type is, so their
                        // periods are marked too.
                        if (rpt.Id == reportPeriodType || rpt.Id == "mods")
                        {
                            // The r, s and w types have one editable period: its first entry is
                            // selected and given the saved start and end. Other types choose among
                            // generated periods by end date.
                            if (reportPeriodType.Equals("r") || reportPeriodType.Equals("s") || reportPeriodType.Equals("w"))
                            {
                                ReportPeriod rp = rpt.ReportPeriodes.FirstOrDefault();
                                if (rp != null)
                                {
                                    rp.IsSelected = true;
                                    // Оба присваивания не должны быть равны между собой, т.к. 
                                    // рассчитываемые на основе этих полей значения дат-времен будут равны,
                                    // поэтому такие присваивания обнуляются друг другом, что бывает в случае, если в БД сохранены равные даты-времена
                                    rp.StartDate = DateTime.MinValue;
                                    rp.EndDate = DateTime.MinValue;

                                    rp.StartDate = startDate;
                                    rp.EndDate = endDate;
                                }
                            }
                            else
                            {
                                // Every period whose EndDate equals the saved end is selected and
                                // every other one is cleared, so several periods can end up
                                // selected if they share an end date.
                                foreach (ReportPeriod rp in rpt.ReportPeriodes)
                                {
                                    if (rp.EndDate == endDate)
                                    {
                                        rp.IsSelected = true;
                                    }
                                    else
                                    {
                                        rp.IsSelected = false;
                                    }
                                }
                            }
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Used for single-date period types. Setting it copies the same value into StartDate and
        /// EndDate, and setting null clears both.
        /// </summary>
        public DateTime? CommonDate
        {
            get => _commonDate;
            set
            {
                _commonDate = value;
                StartDate = EndDate = value;
                RaisePropertyChanged("CommonDate");
            }
        }

        /// <summary>
        /// Changing the year rebuilds the period tree, because generated periods depend on it.
        /// </summary>
        public int? Year
        {
            get => _year;
            set
            {
                // Only a real change triggers work, so assigning the same year again does not
                // rebuild the tree. A null year is stored but rebuilds nothing.
                if (_year != value)
                {
                    _year = value;
                    if (_year.HasValue)
                    {
                        // Also clears StartDate and EndDate through the CommonDate setter, so a
                        // new year never keeps dates from the old one.
                        CommonDate = null;
                        LoadTreeEntryPoints(); //Дерево отчетов
                    }
                }

                RaisePropertyChanged("Year");
            }
        }

        /// <summary>
        /// Free-form period index; the indexer reports it as missing while it has no value.
        /// </summary>
        public int? Index
        {
            get => _index;
            set
            {
                _index = value;
                RaisePropertyChanged("Index");
            }
        }

        /// <summary>
        /// Computed from CurrentEntryPoint; the CurrentEntryPoint setter raises its change notice.
        /// </summary>
        public bool IsEntryPointNotEmpty => CurrentEntryPoint != null;

        public string OgrnValue
        {
            get => _ogrnValue;
            set
            {
                _ogrnValue = value;
                RaisePropertyChanged("OgrnValue");
            }
        }

        public string XsdPointEntryName
        {
            get => _xsdPointEntryName;
            set
            {
                _xsdPointEntryName = value;
                RaisePropertyChanged("XsdPointEntryName");
            }
        }

        /// <summary>
        /// Selecting a version reloads the entry point list first and the report tree second; both
        /// read this property, so it is stored before either call.
        /// </summary>
        public ItemListTaxomInfo CurrentTaxonomInfo
        {
            get => _currentTaxonomInfo;
            set
            {
                _currentTaxonomInfo = value;
                RaisePropertyChanged("CurrentTaxonomInfo");
                GetEntryPointList();    // получаем список точек входа в зависимости от выбранной таксономии в ComboBox 
                LoadTreeEntryPoints();
            }
        }

        /// <summary>
        /// Filled by GetTaxonomyList, which replaces the whole collection each time.
        /// </summary>
        public ObservableCollection<ItemListTaxomInfo> TaxomInfoList
        {
            get => _taxomInfoList;
            set
            {
                _taxomInfoList = value;
                RaisePropertyChanged("TaxomInfoList");
            }
        }

        private object _selectedItem_ReportPeriod;
        /// <summary>
        /// Bound to the tree's selected item. A ReportPeriod is used directly, and a
        /// ReportPeriodType stands for its first period. Any other node, or null, only stores the
        /// value and leaves dates and entry point untouched.
        /// </summary>
        public object SelectedItem_ReportPeriod
        {
            get => _selectedItem_ReportPeriod;
            set
            {
                _selectedItem_ReportPeriod = value;

                ReportPeriod reportPeriod = null;
                if (_selectedItem_ReportPeriod is ReportPeriod)
                {
                    reportPeriod = _selectedItem_ReportPeriod as ReportPeriod;
                }
                else
                {
                    if (_selectedItem_ReportPeriod is ReportPeriodType)
                    {
                        reportPeriod = (_selectedItem_ReportPeriod as ReportPeriodType).ReportPeriodes.FirstOrDefault();
                    }
                }

                if (reportPeriod != null)
                {
                    // The handler is detached while the dates are copied and attached again
                    // afterwards, so the period has exactly one subscription when this block ends.
                    reportPeriod.PropertyChanged -= Rp_PropertyChanged;

                    this.StartDate = reportPeriod.StartDatePackage;
                    this.EndDate = reportPeriod.EndDatePackage;

                    this.CurrentEntryPoint = reportPeriod.EntryPoint;
                    // Needs workFolder, CurrentTaxonomInfo and the period's EntryPoint to be
                    // non-null; if any is null, a NullReferenceException is thrown from the
                    // setter.
                    string pathToTaxonomies = Path.Combine(Path.Combine(workFolder, "Taxonomies"), CurrentTaxonomInfo.Ver);
                    this.XsdPointEntryName = pathToTaxonomies + this.CurrentEntryPoint.PathToXsd;

                    reportPeriod.PropertyChanged += Rp_PropertyChanged;
                }
                RaisePropertyChanged("SelectedItem_ReportPeriod");
            }
        }
        #endregion

        #region Методы для новой анкеты пакета (EntryPoint)

        /// <summary>
        /// Reacts to date edits made on a period in the tree. If the edited period is not the
        /// selected one, it becomes selected, which copies both its dates and its entry point.
        /// Otherwise only the dates are refreshed.
        /// </summary>
        private void Rp_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "StartDate")
            {
                ReportPeriod reportPeriod = null;
                if (sender is ReportPeriod)
                {
                    reportPeriod = sender as ReportPeriod;
                }

                if (reportPeriod != null)
                {
                    if (!Equals(_selectedItem_ReportPeriod, reportPeriod))
                    {
                        SelectedItem_ReportPeriod = reportPeriod;
                    }
                    else
                    {
                        // A start-date change refreshes both dates, because a period's
                        // EndDatePackage may be derived from its start.
                        StartDate = reportPeriod.StartDatePackage;
                        EndDate = reportPeriod.EndDatePackage;
                    }
                }
            }

            if (e.PropertyName == "EndDate")
            {
                ReportPeriod reportPeriod = null;
                if (sender is ReportPeriod)
                {
                    reportPeriod = sender as ReportPeriod;
                }

                if (reportPeriod != null)
                {
                    if (!Equals(_selectedItem_ReportPeriod, reportPeriod))
                    {
                        SelectedItem_ReportPeriod = reportPeriod;
                    }
                    else
                    {
                        // An end-date change on the selected period refreshes only EndDate.
                        EndDate = reportPeriod.EndDatePackage;
                    }
                }

            }
        }

        /// <summary>
        /// Also raises IsEntryPointNotEmpty, because that property is computed from this one.
        /// </summary>
        public EntryPoint CurrentEntryPoint
        {
            get => _currentEntryPoint;
            set
            {
                _currentEntryPoint = value;
                RaisePropertyChanged("CurrentEntryPoint");
                RaisePropertyChanged("IsEntryPointNotEmpty");
            }
        }

        public ObservableCollection<EntryPoint> EntryPoints
        {
            get => _entryPoints;
            set
            {
                _entryPoints = value;
                RaisePropertyChanged("EntryPoints");
            }
        }

        /// <summary>
        /// Raises ErrorName as well, so anything bound to the name's validation text refreshes
        /// whenever the name changes.
        /// </summary>
        public string PackageName
        {
            get => _packageName;
            set
            {
                _packageName = value;
                RaisePropertyChanged("PackageName");
                RaisePropertyChanged("ErrorName");
            }
        }

        public string Version
        {
            get => _version;
            set
            {
                _version = value;
                RaisePropertyChanged("Version");
            }
        }

        /// <summary>
        /// Raises ErrorDirectory for the same reason as PackageName raises ErrorName.
        /// </summary>
        public string PackageFolderPath
        {
            get => _packageFolderPath;
            set
            {
                _packageFolderPath = value;
                RaisePropertyChanged("PackageFolderPath");
                RaisePropertyChanged("ErrorDirectory");
            }
        }

        public DateTime? StartDate
        {
            get => _startDate;
            set
            {
                _startDate = value;
                RaisePropertyChanged("StartDate");
            }
        }

        public DateTime? EndDate
        {
            get => _endDate;
            set
            {
                _endDate = value;
                RaisePropertyChanged("EndDate");
            }
        }

        public Action RejectAction
        {
            get => _rejectAction;
            set
            {
                _rejectAction = value;
                RaisePropertyChanged("RejectAction");
            }
        }

        public Action SuccessAction
        {
            get => _successAction;
            set
            {
                _successAction = value;
                RaisePropertyChanged("SuccessAction");
            }
        }

        public ICommand SelectedXsdPointEntryCommand => _selectedXsdPointEntryCommand ?? (_selectedXsdPointEntryCommand =
                                            new RelayCommand(SelectedXsdPointEntryCommandExecute));

        public ICommand SelectedPackagePathFolderCommand => _selectedPackagePathFolderCommand ?? (_selectedPackagePathFolderCommand =
                                            new RelayCommand(SelectedPackagePathFolderCommandExecute));

        /// <summary>
        /// Enabled only when every required field is filled, the OGRN has 13 or 15 characters, and
        /// the name and folder have no validation errors. For example, a 14-character OGRN keeps
        /// the button disabled. The checksum from TestOgrnValue is not part of this test.
        /// </summary>
        public ICommand ApplyPackageNameCommand => _applyPackageNameCommand ?? (_applyPackageNameCommand =
                            new RelayCommand(ApplyPackageNameCommandExecute,
                                             () =>
                                             {
                                                 if (!string.IsNullOrWhiteSpace(PackageName) &&
                                                     !string.IsNullOrWhiteSpace(PackageFolderPath) &&
                                                     CurrentEntryPoint != null && CurrentTaxonomInfo != null &&
                                                     StartDate.HasValue &&
                                                     EndDate.HasValue && !string.IsNullOrWhiteSpace(OgrnValue) && 
                                                     (this.OgrnValue.Length == 13 || this.OgrnValue.Length == 15) &&
                                                     string.IsNullOrEmpty(ErrorName) &&
                                                     string.IsNullOrEmpty(ErrorDirectory))
                                                 {
                                                     return true;
                                                 }
                                                 return false;
                                             }));

        public ICommand CancelPackageNameCommand => _cancelPackageNameCommand ?? (_cancelPackageNameCommand =
                            new RelayCommand(CancelPackageNameCommandExecute));

        public ICommand TextCompositionEventArgs_Name => _textCompositionEventArgs_Name ?? (_textCompositionEventArgs_Name =
                           new RelayCommand<TextCompositionEventArgs>(TextCompositionEventArgs_NameExecute));

        private void SelectedXsdPointEntryCommandExecute()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog {Filter = "Sheme (*.xsd)|*.xsd"};

            openFileDialog.ShowDialog();
        }

        /// <summary>
        /// Blocks typed text that does not occur in a whitelist of Latin and Cyrillic letters,
        /// digits, space and underscore. Both sides are upper-cased first, so case does not matter.
        /// The whole e.Text is looked up as one substring. Setting Handled stops WPF from inserting
        /// the text. For example, "a" passes and "-" is blocked.
        /// </summary>
        private void TextCompositionEventArgs_NameExecute(TextCompositionEventArgs e)
        {
            if ("qwertyuiopasdfghjklzxcvbnm1234567890ёйцукенгшщзхъэждлорпавыфячсмитьбю _".ToUpper().IndexOf(e.Text.ToUpper()) < 0)
            {
                e.Handled = true;
            }
        }

        #endregion

        /// <summary>
        /// Reads the taxonomy section from the executable's configuration and lists only versions
        /// marked both loaded and complete. It then chooses the default version, which also loads
        /// entry points and tree through the CurrentTaxonomInfo setter.
        /// </summary>
        private void GetTaxonomyList()
        {
            TaxonomyDescriptionSection tds = (TaxonomyDescriptionSection) ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None)
                                                                                          .GetSection("taxonomiesGroup/Taxonomies"); 
            TaxomInfoList = new ObservableCollection<ItemListTaxomInfo>();
            foreach (TaxonomyDescription td in tds.TaxonomyDescriptions)
            {
                if (td.IsLoaded && td.Complete)
                {
                    ItemListTaxomInfo itemListTaxomInfo = new ItemListTaxomInfo
                    {
                        Comment = td.Comments,
                        EndDate = td.DateEnd,
                        StartDate = td.DateBegin,
                        Ver = td.Version.ToString(),
                        LoadArhiv = false,
                        Delivered = false
                    };

                    TaxomInfoList.Add(itemListTaxomInfo);
                }
            }

            // Prefers the open-ended version, one without an end date, that started most recently.
            // For example, with versions starting A < B < C where only B has no end date, B is
            // chosen even though C is newer.
            ItemListTaxomInfo currentTaxonomInfo =
                TaxomInfoList
                             .OrderByDescending(x => x.StartDate)
                             .FirstOrDefault(x => x.EndDate == null);

            // Without an open-ended version, the one that started latest is used. An empty list
            // yields null, and the setter then clears the entry points.
            if (currentTaxonomInfo == null)
            {
                CurrentTaxonomInfo = TaxomInfoList
                                                   .OrderByDescending(x => x.StartDate).FirstOrDefault();
            }
            else
            {
                CurrentTaxonomInfo = currentTaxonomInfo;
            }
        }

        /// <summary>
        /// Deserializes the version's META-INF\entry_point.xml into EntryPoints and sets
        /// XsdPointEntryName for the current entry point. If the folder or file is missing,
        /// EntryPoints and CurrentEntryPoint keep their previous values. With no version selected,
        /// both are cleared.
        /// </summary>
        private void GetEntryPointList()
        {
            if (CurrentTaxonomInfo != null)
            {
                string pathTaxonomies = Path.Combine(workFolder, "Taxonomies");
                string pathVer = Path.Combine(pathTaxonomies, CurrentTaxonomInfo.Ver);
                string pathEntryPoint = Path.Combine(pathVer, @"META-INF\entry_point.xml");

                if (Directory.Exists(pathTaxonomies) && Directory.Exists(pathVer) && File.Exists(pathEntryPoint))
                {
                    System.Xml.Serialization.XmlSerializer ser = new System.Xml.Serialization.XmlSerializer(typeof(HashSet<EntryPoint>));
                    using (FileStream fs = new FileStream(pathEntryPoint, FileMode.Open))
                    {
                        System.Xml.XmlReader xmlReader = System.Xml.XmlReader.Create(fs);
                        var res = (HashSet<EntryPoint>)ser.Deserialize(xmlReader);
                        EntryPoints = new ObservableCollection<EntryPoint>(res);

                        // Определяем текущую точку входа: если пользователь редактирует пакет,
                        // то будет выбрана точка входа текущего пакета, если создает новый пакет -
                        // вытаскиваем первую попавшуюся точку входа
                        if (this._entryPointForEditPackage == null)
                        {
                            // The collection comes from a HashSet, whose enumeration order is not
                            // defined, so "first" here is not tied to the order in the file.
                            CurrentEntryPoint = EntryPoints.FirstOrDefault();
                        }

                        if (CurrentEntryPoint != null)
                        {
                           // Concatenated without a separator, in the same way as in the
                           // constructor and in SelectedItem_ReportPeriod.
                           this.XsdPointEntryName = pathVer + CurrentEntryPoint.PathToXsd;
                        }
                    }
                }
            }
            else
            {
                EntryPoints = new ObservableCollection<EntryPoint>();
                CurrentEntryPoint = null;
            }
        }

        /// <summary>
        /// Applies the dialog. It creates the folder if needed and refuses a non-empty target
        /// folder. For edits, it resolves clashes with existing periods and may ask which data to
        /// keep. It then creates or updates the package, derives the additional period and
        /// ReportPeriodTypeNumber, and saves the package. For edits it also re-dates the XBRL
        /// contexts and moves files. Finally it calls SuccessAction. Declining any prompt returns
        /// early.
        /// </summary>
        private void ApplyPackageNameCommandExecute()
        {
            // Set when the new period starts after January, which means an additional period from
            // the first of January must also be checked for clashes.
            bool cpInsToAdd = false;
            if (ValidateFolder())
            {
                var parentModel = ServiceLocator.Current.GetInstance<IMainViewModel>() as MainViewModel;
                // With no XSD path, the method ends silently and the dialog stays open.
                if (parentModel != null && !string.IsNullOrWhiteSpace(XsdPointEntryName))
                {
                    #region Проверка указанной директории пакета

                    try
                    {
                        try
                        {
                            // A failure of this check is the only error in this block that is
                            // reported; any other exception is swallowed by the outer empty catch
                            // and the apply continues.
                            DirectoryOperations.CheckExistsDirectory(PackageFolderPath, true);
                        }
                        catch
                        {
                            MessageBox.Show("Некорректный формат пути к папке хранения.");
                            return;
                        }

                        if (Directory.Exists(PackageFolderPath))
                        {
                            // The empty-folder rule applies to new packages and to edits that move
                            // the package. Editing in place skips it, because the folder already
                            // holds the package's own files. Only top-level files are counted;
                            // subfolders are ignored.
                            if ((!IsNew && parentModel.Package.PathForPackage != PackageFolderPath) || IsNew)
                            {
                                if (Directory.GetFiles(PackageFolderPath, "*.*").Count() > 0)
                                {
                                    MessageBox.Show("Выбранный каталог содержит файлы. \r\nВыберите пустой каталог для пакета.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
                                    return;
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }

                    #endregion

                    // Old dates saved for ChangeContextFromValue; DateTime.MinValue in the
                    // additional-period slot tells it that no additional period existed.
                    DateTime _currentContextPeriod_StartDate_Old = DateTime.MinValue;
                    DateTime _currentAdditionalContextPeriod_StartDate_Old = DateTime.MinValue;
                    DateTime _currentContextPeriod_EndDate_Old = DateTime.MinValue;
                    bool _flChangeValue = false;
                    if (!IsNew && parentModel.Package.ContextPeriods != null)
                    {
                        // Dates are non-null here because CanExecute requires both.
                        if (StartDate != null && EndDate != null && StartDate.Value.Month > 1)
                        {
                            cpInsToAdd = true;
                        }
                        
                        var _newContAddPeriod_StartDate = cpInsToAdd ? new DateTime(StartDate.Value.Year, 1, 1) : DateTime.MinValue;
                        var _newContAddPeriod_EndDate = cpInsToAdd ? EndDate.Value : DateTime.MinValue;

                        // Iterates a copy of the periods, so enumeration continues while the
                        // parent deletes periods. A later end date, an exact match, and a match
                        // with the additional period each prompt in that order. Answering No
                        // aborts the whole apply before anything has been changed.
                        foreach (var cp in parentModel.Package.ContextPeriods.ToList())
                        {
                            if (EndDate.Value < cp.EndDate)
                            {
                                if (MessageBox.Show("В пакете уже существует предыдущий период с датой окончания больше заданного отчётного периода. \r\nВы хотите удалить все данные по этому предыдущему периоду?",
                                                    "", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                                {
                                    parentModel.DeletePeriodToPackageWithMessageCommandExecute(cp.Name, true);
                                }
                                else
                                {
                                    return;
                                }
                                continue;
                            }
                            if (cp.StartDate == StartDate && cp.EndDate == EndDate)
                            {
                                if (MessageBox.Show("В пакете уже существует предыдущий период равный заданному отчётному периоду.\r\nВы хотите удалить все данные по этому предыдущему периоду?",
                                                    "", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                                {
                                    parentModel.DeletePeriodToPackageWithMessageCommandExecute(cp.Name, true);
                                }
                                else
                                {
                                    return;
                                }
                                continue;
                            }
                            
                            if (cpInsToAdd && cp.StartDate == _newContAddPeriod_StartDate && cp.EndDate == _newContAddPeriod_EndDate)
                            {
                                if (MessageBox.Show("В пакете уже существует предыдущий период равный дополнительному отчётному периоду.\r\nВы хотите удалить все данные по этому предыдущему периоду?",
                                                    "", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                                {
                                    parentModel.DeletePeriodToPackageWithMessageCommandExecute(cp.Name, true);
                                }
                                else
                                {
                                    return;
                                }
                            }
                            
                        }

                        // Old dates are captured before the current period receives the new ones,
                        // so the dialog below and the context rewrite can compare both.
                        _currentContextPeriod_StartDate_Old = parentModel.Package.CurrentContextPeriod.StartDate;
                        if (parentModel.Package.CurrentAdditionalContextPeriod != null)
                        {
                            _currentAdditionalContextPeriod_StartDate_Old = parentModel.Package.CurrentAdditionalContextPeriod.StartDate;
                        }
                        _currentContextPeriod_EndDate_Old = parentModel.Package.CurrentContextPeriod.EndDate;
                        parentModel.Package.CurrentContextPeriod.StartDate = StartDate.Value;
                        parentModel.Package.CurrentContextPeriod.EndDate = EndDate.Value;

                        // True when the new period starts in January but the old one started in
                        // months 2 to 11. That means the old additional period from January
                        // disappears. For example, old start month 4 and new start month 1 take
                        // this path, and the user chooses which data to keep.
                        if (parentModel.Package.CurrentContextPeriod.StartDate.Month == 1 && _currentContextPeriod_StartDate_Old.Month > 1 &&
                            _currentContextPeriod_StartDate_Old.Month < 12)
                        {
                            bool? dlgResult = null;
                            var dlg = new WindowWithButtonHelp
                                      {
                                          ShowInTaskbar = true,
                                          Topmost = false,
                                          WindowState = WindowState.Normal,
                                          MaxWidth = 500,
                                          MaxHeight = 175,
                                          MinWidth = 500,
                                          MinHeight = 175,
                                          WindowStartupLocation = WindowStartupLocation.CenterScreen,
                                          Content = new SelectLossData(new SelectLossDataViewModel(CurrentEntryPoint.ReportPeriodType)),
                                          Title = "Внимание!",
                                          SizeToContent = SizeToContent.Height,
                                      };
                            ((UserControl)dlg.Content).HorizontalAlignment = HorizontalAlignment.Stretch;
                            ((UserControl)dlg.Content).VerticalAlignment = VerticalAlignment.Stretch;

                            ((SelectLossDataViewModel) ((UserControl) dlg.Content).DataContext).IsCheckCurrentReportPeriod = true;

                            ((SelectLossDataViewModel) ((UserControl) dlg.Content).DataContext).RejectAction = () =>
                            {
                                dlg.DialogResult = false;
                                dlg.Close();
                            };
                            ((SelectLossDataViewModel) ((UserControl) dlg.Content).DataContext).SuccessAction = () =>
                            {
                                dlg.DialogResult = true;
                                dlg.Close();
                            };
                            dlg.HelpAction
                                = () =>
                                {
                                    MessageBox.Show("Выберите период, за который хотите оставить введённые данные, и нажмите «Применить», или нажмите «Отмена».");
                                };

                            // SingleOrDefault throws InvalidOperationException if more than one
                            // window reports IsActive; with none active the owner is null.
                            dlg.Owner = Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive);
                            bool? result = dlg.ShowDialog();

                            // The choice is read only when the dialog closes with true; any other
                            // close leaves dlgResult null.
                            if (result == true)
                            {
                                dlgResult = ((SelectLossDataViewModel) ((UserControl) dlg.Content).DataContext).IsCheckCurrentReportPeriod;
                            }

                            if (dlgResult.HasValue)
                            {
                                // Keeping the current period's data gives _flChangeValue false,
                                // otherwise true. In ChangeContextFromValue, true clears the old
                                // main-period facts and moves the additional-period facts to the
                                // new period, and false does the reverse.
                                if (dlgResult == true)
                                {
                                    _flChangeValue = false;
                                }
                                else
                                {
                                    _flChangeValue = true;
                                }
                            }
                            else
                            {
                                // Cancelling the dialog restores the dates already written to the
                                // package and aborts, leaving the package as it was.
                                parentModel.Package.CurrentContextPeriod.StartDate = _currentContextPeriod_StartDate_Old;
                                parentModel.Package.CurrentContextPeriod.EndDate = _currentContextPeriod_EndDate_Old;
                                return;
                            }
                        }
                    }
                    
                    if (IsNew)
                    {
                        // A new package starts with RUB and pure units registered and an empty
                        // file list; its period is set from the dialog.
                        parentModel.Package = new PackageModel
                                              {
                                                  Name = PackageName,
                                                  CatalogPath = CurrentEntryPoint.PathCatalogXml,
                                                  PathForPackage = PackageFolderPath,
                                                  OgrnValue = OgrnValue
                                              };
                        parentModel.Package.ListUnits.UnitsGo(new Unit("RUB", "iso4217:RUB"), true, true);
                        parentModel.Package.ListUnits.UnitsGo(new Unit("pure", "xbrli:pure"), true, true);
                        parentModel.Package.Files = new ObservableCollection<FileItem>();
                        parentModel.Package.CurrentContextPeriod.StartDate = StartDate.Value;
                        parentModel.Package.CurrentContextPeriod.EndDate = EndDate.Value;
                    }
                    else
                    {
                        try
                        {
                            // Removes the old package file and the output XBRL file in the target
                            // folder before the package is written again by SavePackage below. Any
                            // exception escapes the command.
                            File.Delete(parentModel.Package.PackageFullName);
                            if (!string.IsNullOrEmpty(parentModel.Package.OutXBRLFileName))
                            {
                                File.Delete(Path.Combine(PackageFolderPath, parentModel.Package.OutXBRLFileName));
                            }
                            parentModel.Package.PathForPackage = PackageFolderPath;

                        }
                        catch (Exception ex)
                        {
                            throw ex;
                        }
                    }

                    // Quarterly and monthly packages starting in months 2 to 11 get an additional
                    // period from the first of January to the same end date. For example, a start
                    // in month 7 gives January through the period's end. A start in January or
                    // December removes it.
                    if ((CurrentEntryPoint.ReportPeriodType == "q" || CurrentEntryPoint.ReportPeriodType == "m"))
                    {
                        if (StartDate.Value.Month > 1 && StartDate.Value.Month < 12)
                        {
                            parentModel.Package.IsAdditionalPeriodNeeded = true;
                            if (parentModel.Package.CurrentAdditionalContextPeriod == null)
                            {
                                parentModel.Package.CurrentAdditionalContextPeriod = new ContextPeriod();
                            }
                            parentModel.Package.CurrentAdditionalContextPeriod.StartDate = new DateTime(StartDate.Value.Year, 1, 1);
                            parentModel.Package.CurrentAdditionalContextPeriod.EndDate = EndDate.Value;
                        }
                        else
                        {
                            parentModel.Package.IsAdditionalPeriodNeeded = false;
                            parentModel.Package.CurrentAdditionalContextPeriod = null;
                        }
                    }

                    // Annual packages never have an additional period. Types other than q, m and y
                    // leave IsAdditionalPeriodNeeded as it was.
                    if (this.CurrentEntryPoint.ReportPeriodType == "y")
                    {
                        parentModel.Package.IsAdditionalPeriodNeeded = false;
                        parentModel.Package.CurrentAdditionalContextPeriod = null;
                    }
                    

                    parentModel.Package.Name = PackageName;
                    parentModel.Package.CatalogPath = CurrentEntryPoint.PathCatalogXml;

                    string currentDircetory = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                    // Stored relative to the executable folder. This assumes XsdPointEntryName
                    // begins with that folder, which holds when it was built from workFolder; a
                    // shorter string throws ArgumentOutOfRangeException.
                    parentModel.Package.XsdPointEntryName = XsdPointEntryName.Substring(currentDircetory.Length);
                    parentModel.Package.OgrnValue = OgrnValue;
                    parentModel.Package.Version = CurrentTaxonomInfo.Ver;
                    parentModel.Package.EntryPoint = CurrentEntryPoint;
                    // The settings remember the last folder and OGRN for the next new package.
                    parentModel.Settings.LastFolderPacketPath = PackageFolderPath;
                    parentModel.Settings.OgrnValue = OgrnValue;

                    // An existing instance gets a schema reference built from the entry point's
                    // XSD path and an entity rebuilt from the OGRN. Backslashes become forward
                    // slashes, so a path that starts with a backslash produces two slashes after
                    // the prefix.
                    if (parentModel.Package?.XBRLInstance != null)
                    {
                        string shemeRef = @"http:/" + parentModel.Package.EntryPoint?.PathToXsd.Replace("\\", "/");
                        parentModel.Package.XBRLInstance.SchemaReference = new SchemaReference("simple", shemeRef);
                        parentModel.Package.XBRLInstance.Entity = InstanceCreator.GetNewEntity(parentModel.Package.OgrnValue);
                    }

                    string strDay;
                    string strMonth;

                    // Encodes the period into ReportPeriodTypeNumber according to the entry
                    // point's period type.
                    if (CurrentEntryPoint.ReportPeriodType == "y")
                    {
                        parentModel.Package.EntryPoint.ReportPeriodTypeNumber = string.Empty;
                    }
                    else if (CurrentEntryPoint.ReportPeriodType == "r" || CurrentEntryPoint.ReportPeriodType == "s")
                    {
                        if (CommonDate.HasValue)
                        {
                            // Pads day and month to two digits, so month 3 and day 5 give "0305",
                            // and month 11 and day 12 give "1112".
                            strDay = CommonDate.Value.Day.ToString().Length != 1 ? CommonDate.Value.Day.ToString() : "0" + CommonDate.Value.Day;
                            strMonth = CommonDate.Value.Month.ToString().Length != 1 ? CommonDate.Value.Month.ToString() : "0" + CommonDate.Value.Month;

                            parentModel.Package.EntryPoint.ReportPeriodTypeNumber = strMonth + strDay;
                        }
                        else
                        {
                            // Without CommonDate, the code is the start's MMDD, an underscore, and
                            // the end's year followed by MMDD. For example, a start on month 1 day
                            // 1 and an end in year Y on month 6 day 30 give "0101_Y0630".
                            StringBuilder sb = new StringBuilder();
                            FillMonthDayForSB(sb, parentModel.Package.CurrentContextPeriod.StartDate);
                            sb.Append("_");
                            FillYearMonthDayForSB(sb, parentModel.Package.CurrentContextPeriod.EndDate);

                            parentModel.Package.EntryPoint.ReportPeriodTypeNumber = sb.ToString();
                        }
                    }
                    else if (CurrentEntryPoint.ReportPeriodType == "q")
                    {
                        // Integer division of the start month by three, plus one. Month 1 gives 1,
                        // month 4 gives 2, month 7 gives 3, and month 10 gives 4.
                        parentModel.Package.EntryPoint.ReportPeriodTypeNumber = ((parentModel.Package.CurrentContextPeriod.StartDate.Month /3)+1).ToString();
                    }
                    else if (CurrentEntryPoint.ReportPeriodType == "m")
                    {
                        // The end month without padding, so month 9 gives "9".
                        parentModel.Package.EntryPoint.ReportPeriodTypeNumber = (parentModel.Package.CurrentContextPeriod.EndDate.Month).ToString();
                    }
                    else if (CurrentEntryPoint.ReportPeriodType == "w")
                    {
                         StringBuilder sb = new StringBuilder();
                         FillMonthDayForSB(sb, parentModel.Package.CurrentContextPeriod.StartDate);

                         parentModel.Package.EntryPoint.ReportPeriodTypeNumber = sb.ToString();
                         
                    }
                    else if (CurrentEntryPoint.ReportPeriodType == "d")
                    {
                        // Only single-day periods receive a code; otherwise the previous value
                        // stays.
                        if (parentModel.Package.CurrentContextPeriod.StartDate == parentModel.Package.CurrentContextPeriod.EndDate)
                        {
                            StringBuilder sb = new StringBuilder();
                            FillMonthDayForSB(sb, parentModel.Package.CurrentContextPeriod.StartDate);

                            parentModel.Package.EntryPoint.ReportPeriodTypeNumber = sb.ToString();

                        }
                    }
                    else
                    {
                        // A null Index gives an empty string, because a Nullable without a value
                        // prints as empty.
                        parentModel.Package.EntryPoint.ReportPeriodTypeNumber = Index.ToString();
                    }

                    parentModel.SetLocalProgramSettings();
                    
                    if (IsNew)
                    {
                        // File.CreateText overwrites any existing file at PackageFullName.
                        using (TextWriter tw = File.CreateText(parentModel.Package.PackageFullName))
                        {
                            var sz = new System.Xml.Serialization.XmlSerializer(typeof(PackageModel));
                            sz.Serialize(tw, parentModel.Package);
                        }
                    }
                    else
                    {
                        // For edits, facts are moved to contexts carrying the new dates before the
                        // package is saved, so the saved instance matches the new period.
                        ChangeContextFromValue(parentModel.Package.XBRLInstance,
                                               parentModel.Builder,
                                               parentModel.Package.CurrentContextPeriod,
                                               parentModel.Package.CurrentAdditionalContextPeriod,
                                               _currentContextPeriod_StartDate_Old,
                                               _currentAdditionalContextPeriod_StartDate_Old,
                                               _currentContextPeriod_EndDate_Old,
                                               CurrentEntryPoint.ReportPeriodType,
                                               _flChangeValue
                            );
                            
                        parentModel.Package.ChangesInTreeWereMade = true;
                        parentModel.SavePackage();

                        //Перенос файлов из старого места
                        if (_oldDir != PackageFolderPath)
                        {
                            try                      
                            {
                                // Moves the top-level files from the old folder to the new one. If
                                // a file of the same name already exists in the target, the target
                                // copy is kept and the old file is deleted. Any error is rethrown
                                // after the package has already been saved.
                                string[] files = Directory.GetFiles(_oldDir);
                                string fileName = "";
                                foreach (string fs in files)
                                {
                                    fileName = Path.GetFileName(fs);
                                    string movefile = Path.Combine(PackageFolderPath, fileName);
                                    if (!File.Exists(movefile))
                                    {
                                        Directory.Move(fs, movefile);
                                    }
                                    else
                                    {
                                        File.Delete(fs);
                                    }

                                }
                            }
                            catch (Exception e)
                            {
                                throw e;
                            }
                        }
                    }

                    // Called only after every step succeeded; any early return above leaves the
                    // dialog open.
                    SuccessAction();
                }
            }
        }
        
        /// <summary>
        /// Appends the date as MMDD through the integer overload below.
        /// </summary>
        void FillMonthDayForSB(StringBuilder sb, DateTime date)
        {
            if (sb == null)
            {
                sb = new StringBuilder();
            }

            int month = date.Month;
            int day = date.Day;
            FillMonthDayForSB(sb, month, day);
        }

        void FillMonthDayForSB(StringBuilder sb, int month, int day)
        {
            if (sb == null)
            {
                sb = new StringBuilder();
            }
            // Single-digit values get a leading zero, so month 3 and day 9 append "0309", and
            // month 12 and day 25 append "1225".
            if (month < 10)
            {
                sb.Append(@"0" + month);
            }
            else
            {
                sb.Append(month);
            }
            if (day < 10)
            {
                sb.Append(@"0" + day);
            }
            else
            {
                sb.Append(day);
            }
        }

        /// <summary>
        /// Appends YYYYMMDD; the year is written as its plain integer, so years below 1000 give
        /// fewer than four digits.
        /// </summary>
        void FillYearMonthDayForSB(StringBuilder sb, DateTime date)
        {
            if (sb == null)
            {
                sb = new StringBuilder();
            }

            int year = date.Year;
            int month = date.Month;
            int day = date.Day;
            sb.Append(year);
            FillMonthDayForSB(sb, month, day);
        }

        /// <summary>
        /// An existing folder is accepted without further checks. A missing one is created one path
        /// segment at a time from the root. Any exception shows a message and returns false, which
        /// stops the apply.
        /// </summary>
        bool ValidateFolder()
        {
            bool result = true;
            if (!Directory.Exists(PackageFolderPath))
            {
                try
                {
                    var arrStr = System.IO.Path.GetFullPath(PackageFolderPath).Split(Path.DirectorySeparatorChar);
                    // The root gets its separator back because Path.Combine with a bare drive such
                    // as "D:" would give a drive-relative path. For example, "D:\a\b" splits into
                    // "D:", "a" and "b", and the loop then creates "D:\a" and then "D:\a\b".
                    string path = arrStr[0] + Path.DirectorySeparatorChar;
                    for (int i = 1; i < arrStr.Length; ++i)
                    {
                        path = Path.Combine(path, arrStr[i]);
                        if (!Directory.Exists(path))
                        {
                            Directory.CreateDirectory(path);
                        }
                    }
                }
                catch
                {
                    MessageBox.Show(string.Format("Недопустимый путь размещения пакета [{0}]", PackageFolderPath), "Ошибка!", MessageBoxButton.OK, MessageBoxImage.Hand);
                    result = false;
                }
            }

            return result;
        }

        /// <summary>
        /// Метод для очистки значения по заданному контесту
        /// </summary>
        private void ClearFact(Instance _instance, Context _context)
        {
            // The context itself stays in the instance; only the values of its facts are set to
            // null.
            foreach (Fact f in _instance.Facts.Where(f => f.Context == _context))
            {
                f.Value = null;
            }
        }

        /// <summary>
        /// Метод для смены контекста по заданному контесту
        /// </summary>
        private void ChangeFactOfContext(Instance _instance, TreeViewTaxonomyBuilder _builder, Context c, ContextPeriod newContPeriod)
        {
            foreach (Fact f in _instance.Facts.Where(f => f.Context == c))
            {
                // Only facts that the builder's CheckExistanceInTreeWithoutFlag accepts are moved;
                // others stay on the old context.
                if (_builder.CheckExistanceInTreeWithoutFlag(f, new List<string>(), f.Context.Scenario == null ? ContextElement.Segment : ContextElement.Scenario, false, true, true))
                {
                    Context cont = c.Clone();
                    // Opening balances sit at the day before the period starts. For example, a new
                    // start on month 4 day 1 gives an instant of March 31.
                    cont.Period.Instant = newContPeriod.StartDate.AddDays(-1);
                    // Clones are shared through changeContext by Equals, so facts whose new
                    // contexts would be equal end up on one object.
                    var existContext = changeContext.FirstOrDefault(f1 => f1.Equals(cont));
                    if (existContext == null)
                    {
                        this.changeContext.Add(cont);
                        existContext = cont;
                    }

                    f.Context = existContext;
                }
            }
        }

        /// <summary>
        /// Метод для смены контекста по заданным датам
        /// </summary>
        private void ChangeFactOfContext(Instance _instance, TreeViewTaxonomyBuilder _builder, Context c, DateTime start, DateTime end, DateTime instant)
        {
            // Moves every fact of the context, with no tree check. A non-MinValue instant makes an
            // instant context; otherwise start and end form a duration. MinValue is the marker for
            // this, so an instant of MinValue itself cannot be set.
            foreach (Fact f in _instance.Facts.Where(f=>f.Context==c))
            {
                Context cont = c.Clone();
                if (instant != DateTime.MinValue)
                {
                    cont.Period.Instant = instant;
                }
                else
                {
                    cont.Period.StartDate = start;
                    cont.Period.EndDate = end;
                }

                var existContext = changeContext.FirstOrDefault(f1 => f1.Equals(cont));
                if (existContext == null)
                {
                    this.changeContext.Add(cont);
                    existContext = cont;
                }

                f.Context = existContext;
            }
        }

        /// <summary>
        /// Поле для хранения информации о дополнительных контекстах
        /// </summary>
        private List<Context> changeContext;
        /// <summary>
        /// Метод смены контекста по новым датам
        /// </summary>
        private void ChangeContextFromValue(Instance _instance, TreeViewTaxonomyBuilder _builder, ContextPeriod newContPeriod,
                                            ContextPeriod newContAdditionalPeriod,
                                            DateTime _currentContextPeriod_StartDate_Old,
                                            DateTime _currentAdditionalContextPeriod_StartDate_Old,
                                            DateTime _currentContextPeriod_EndDate_Old,
                                            string _reportPeriodType, bool _flChangeValue)
        {
            // Reset on every call; it collects the new contexts that the final loop merges into
            // the instance.
            this.changeContext = new List<Context>();
            //Context с сегментом есть всегда, если дополнительного контеста нет, то удаляем факты с совпадающими значениями
            if (_currentAdditionalContextPeriod_StartDate_Old != DateTime.MinValue && newContAdditionalPeriod == null)
            {
                // The old package had an additional period and the new one has none, which is the
                // case the keep-data dialog covered. For each context only the first matching
                // condition applies, so a context that matches a duration is never tested against
                // the instants.
                foreach (Context c in _instance.Contexts)
                {
                    if (_flChangeValue)
                    {
                        if (c.Period.StartDate == _currentContextPeriod_StartDate_Old
                            && c.Period.EndDate == _currentContextPeriod_EndDate_Old)
                        {
                            ClearFact(_instance, c);
                        }
                        else if (c.Period.StartDate == _currentAdditionalContextPeriod_StartDate_Old
                            && c.Period.EndDate == _currentContextPeriod_EndDate_Old)
                        {
                            ChangeFactOfContext(_instance, _builder, c, newContPeriod.StartDate, newContPeriod.EndDate, DateTime.MinValue);
                        }
                        else if (c.Period.Instant == _currentContextPeriod_EndDate_Old)
                        {
                            ChangeFactOfContext(_instance, _builder, c, DateTime.MinValue, DateTime.MinValue, newContPeriod.EndDate);
                        }
                        else if (c.Period.Instant == _currentContextPeriod_StartDate_Old.AddDays(-1))
                        {
                            // Opening-balance facts at the day before the old main start are
                            // cleared if the tree check accepts them; they are not moved.
                            foreach (Fact f in _instance.Facts.Where(f =>f.Context==c))
                            {
                                if (_builder.CheckExistanceInTreeWithoutFlag(f, new List<string>(), f.Context.Scenario == null ? ContextElement.Segment : ContextElement.Scenario, false, true, true))
                                {
                                    f.Value = null;
                                }
                            }
                        }
                        else if (c.Period.Instant == _currentAdditionalContextPeriod_StartDate_Old.AddDays(-1))
                        {
                            ChangeFactOfContext(_instance, _builder, c, newContPeriod);
                        }
                    }
                    else
                    {
                        if (c.Period.StartDate == _currentContextPeriod_StartDate_Old
                            && c.Period.EndDate == _currentContextPeriod_EndDate_Old)
                        {
                            ChangeFactOfContext(_instance, _builder, c, newContPeriod.StartDate, newContPeriod.EndDate, DateTime.MinValue);
                        }
                        else if (c.Period.StartDate == _currentAdditionalContextPeriod_StartDate_Old
                            && c.Period.EndDate == _currentContextPeriod_EndDate_Old)
                        {
                            ClearFact(_instance, c);
                        }
                        else if (c.Period.Instant == _currentContextPeriod_EndDate_Old)
                        {
                            ChangeFactOfContext(_instance, _builder, c, DateTime.MinValue, DateTime.MinValue, newContPeriod.EndDate);
                        }
                        else if (c.Period.Instant == _currentContextPeriod_StartDate_Old.AddDays(-1))
                        {
                            ChangeFactOfContext(_instance, _builder, c, newContPeriod);
                        }
                        else if (c.Period.Instant == _currentAdditionalContextPeriod_StartDate_Old.AddDays(-1))
                        {
                            foreach (Fact f in _instance.Facts.Where(f => f.Context==c))
                            {
                                if (_builder.CheckExistanceInTreeWithoutFlag(f, new List<string>(), f.Context.Scenario == null ? ContextElement.Segment : ContextElement.Scenario, false, true, true))
                                {
                                    f.Value = null;
                                }
                            }
                        }
                    }
                }
            }
            else if (_currentAdditionalContextPeriod_StartDate_Old != DateTime.MinValue && newContAdditionalPeriod != null)
            {
                // The additional period existed before and still does. Both durations and both
                // opening instants move to their new periods, and closing instants move to the new
                // end.
                foreach (Context c in _instance.Contexts)
                {
                    if (c.Period.StartDate == _currentContextPeriod_StartDate_Old
                        && c.Period.EndDate == _currentContextPeriod_EndDate_Old)
                    {
                        ChangeFactOfContext(_instance, _builder, c, newContPeriod.StartDate, newContPeriod.EndDate, DateTime.MinValue);
                    }
                    else if (newContAdditionalPeriod != null && c.Period.StartDate == _currentAdditionalContextPeriod_StartDate_Old
                        && c.Period.EndDate == _currentContextPeriod_EndDate_Old)
                    {
                        ChangeFactOfContext(_instance, _builder, c, newContAdditionalPeriod.StartDate, newContAdditionalPeriod.EndDate, DateTime.MinValue);
                    }
                    else if (c.Period.Instant == _currentContextPeriod_StartDate_Old.AddDays(-1))
                    {
                        ChangeFactOfContext(_instance, _builder, c, newContPeriod);
                    }
                    else if (newContAdditionalPeriod != null && c.Period.Instant == _currentAdditionalContextPeriod_StartDate_Old.AddDays(-1))
                    {
                        ChangeFactOfContext(_instance, _builder, c, newContAdditionalPeriod);
                    }
                    else if (c.Period.Instant == _currentContextPeriod_EndDate_Old)
                    {
                        ChangeFactOfContext(_instance, _builder, c, DateTime.MinValue, DateTime.MinValue , newContPeriod.EndDate);
                    }
                }
            }
            else
            {
                // No additional period existed before. Only the main duration, its opening instant
                // and its closing instant move; contexts for a newly created additional period are
                // not created here.
                foreach (Context c in _instance.Contexts)
                {
                    if (c.Period.StartDate == _currentContextPeriod_StartDate_Old
                        && c.Period.EndDate == _currentContextPeriod_EndDate_Old)
                    {
                        ChangeFactOfContext(_instance, _builder, c, newContPeriod.StartDate, newContPeriod.EndDate, DateTime.MinValue);
                    }
                    else if (c.Period.Instant == _currentContextPeriod_StartDate_Old.AddDays(-1))
                    {
                        ChangeFactOfContext(_instance, _builder, c, newContPeriod);
                    }
                    else if (c.Period.Instant == _currentContextPeriod_EndDate_Old)
                    {
                        ChangeFactOfContext(_instance, _builder, c, DateTime.MinValue, DateTime.MinValue, newContPeriod.EndDate);
                    }
                }
            }

            // Merges the clones into the instance. A clone with no equal context is added, and
            // facts pointing at the clone are moved to the context that Add returns. When an equal
            // context already exists, facts whose context equals it are pointed at that existing
            // object, so no duplicate is added. Old contexts are left in the instance.
            foreach (Context c in changeContext)
            {
                var cOld = _instance.Contexts.FirstOrDefault(f1 => f1.Equals(c));
                if (cOld == null)
                {
                    var newContext = _instance.Contexts.Add(c);
                    foreach (Fact f in _instance.Facts.Where(f1 => f1.Context == c))
                    {
                        f.Context = newContext;
                    }
                    continue;
                }
                foreach (Fact f in _instance.Facts.Where(f1 => f1.Context.Equals(cOld)))
                {
                    f.Context = cOld;
                }
            }
        }

        /// <summary>
        /// Only an OK result changes the path; cancelling keeps the previous value.
        /// </summary>
        private void SelectedPackagePathFolderCommandExecute()
        {
            var openFileDialog = new System.Windows.Forms.FolderBrowserDialog { ShowNewFolderButton = true };
            if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                PackageFolderPath = openFileDialog.SelectedPath;
            }
        }

        /// <summary>
        /// Any exception from RejectAction, including one raised because it is null, is logged and
        /// not rethrown.
        /// </summary>
        private void CancelPackageNameCommandExecute()
        {
            try
            {
                RejectAction();
            }
            catch (Exception ex)
            {
                Welverio.CB.XBRL_Converter.Log.Logger.Log.Error("CancelPackageNameCommandExecute", ex);
            }
        }

        /// <summary>
        /// Check-digit test. For 13 characters, the first 12 digits are taken modulo 11, and the
        /// last digit of the remainder must equal the 13th character; a remainder of 10 requires
        /// "0". For 15 characters, the first 14 digits are taken modulo 13, so remainders 10 to 12
        /// require "0" to "2". Non-digit text makes Convert throw, and the exception text is
        /// returned. Other lengths return empty.
        /// </summary>
        private string TestOgrnValue()
        {
            try
            {
                if (this.OgrnValue.Length == 13)
                {
                    long lOGRN = System.Convert.ToInt64(this.OgrnValue.Substring(0, 12))%11;
                    if (lOGRN.ToString().Substring(lOGRN.ToString().Length - 1) != this.OgrnValue.Substring(12))
                    {
                        return "Ошибка проверки ОГРН на последний разряд";
                    }
                }
                if (this.OgrnValue.Length == 15)
                {
                    long lOGRNIP = System.Convert.ToInt64(this.OgrnValue.Substring(0, 14))%13;
                    if (lOGRNIP.ToString().Substring(lOGRNIP.ToString().Length - 1) != this.OgrnValue.Substring(14))
                    {
                        return "Ошибка проверки ОГРН на последний разряд";
                    }
                }
            }
            catch (Exception ex)
            {
                return "Ошибка проверки Ogrn\r\n" + ex.ToString();
            }
            return "";
        }

        /// <summary>
        /// Each property is validated on its own. Empty name or folder returns at once. Otherwise
        /// the first forbidden character found in list order is reported, so "a?b:c" reports "?"
        /// because "?" comes before ":" in the list.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                string result = string.Empty;

                if (columnName == "PackageName")
                {
                    if (string.IsNullOrWhiteSpace(PackageName))
                    {
                        return "Название пакета не должно быть пустым.";
                    }
                    else
                    {
                        foreach (string s1 in prohibitedSigns)
                        {
                            if (PackageName.Contains(s1))
                            {
                                result = "Название пакета содержит " + s1 + ".";
                                break;
                            }
                        }
                    }
                }

                if (columnName == "PackageFolderPath")
                {
                    if (string.IsNullOrWhiteSpace(PackageFolderPath))
                    {
                        return "Должен быть указан путь к директории хранения.";
                    }
                    else
                    {
                        foreach (string s1 in prohibitedSignsForDirectoryPath)
                        {
                            if (PackageFolderPath.Contains(s1))
                            {
                                result = "Название пакета содержит " + s1 + ".";
                                break;
                            }
                        }
                    }
                }

                if (columnName == "XsdPointEntryName" && string.IsNullOrWhiteSpace(XsdPointEntryName))
                    result = "Должен быть указан путь точки входа.";

                if (columnName == "CurrentEntryPoint" && CurrentEntryPoint == null)
                    result = "Должен быть выбрана точка входа";

                if (columnName == "CurrentTaxonomInfo" && CurrentTaxonomInfo == null)
                    result = "Должна быть выбрана версия таксономии.";

                // The checksum runs only after null and length checks pass, so TestOgrnValue never
                // sees a null or wrongly sized value from here.
                if (columnName == "OgrnValue")
                {
                    string testResult = "";
                    if (this.OgrnValue == null)
                    {
                        result = "Должно быть выбрано ОГРН.";
                    }
                    else if (this.OgrnValue.Length != 13 && this.OgrnValue.Length != 15)
                    {
                        result = "Поле ОГРН должно быть 13 или 15.";
                    }
                    else if ((testResult = TestOgrnValue()) != "")
                    {
                        result = testResult;
                    }
                }

                if (columnName == "Index")
                {
                    if (!Index.HasValue)
                    {
                        result = "Должен быть выбран тип периода.";
                    }
                }

                // Uses ReportPeriodTypeFile rather than ReportPeriodType. For r and s files, a
                // common date is required and must lie strictly between the two bounds.
                if (columnName == "CommonDate" && CurrentEntryPoint != null)
                {
                    if (this.CurrentEntryPoint.ReportPeriodTypeFile == "r" || CurrentEntryPoint.ReportPeriodTypeFile == "s")
                    {
                        if (CommonDate == null)
                        {
                            result = "Начальная дата не может быть пустой.";
                        }

                        if (CommonDate != null && CommonDate < new DateTime(1900, 1, 1))
                        {
                            result = "Окончание периода должно быть больше 1.1.1900";
                        }

                        if (CommonDate != null && CommonDate > new DateTime(2150, 1, 1))
                        {
                            result = "Окончание периода должно быть меньше 1.1.2150";
                        }
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Always empty, because an empty column name matches no branch of the indexer.
        /// </summary>
        public string Error => this[string.Empty];

        /// <summary>
        /// ErrorName and ErrorDirectory feed the CanExecute test of the apply command.
        /// </summary>
        public string ErrorName => this["PackageName"];

        public string ErrorDirectory => this["PackageFolderPath"];

        private ObservableCollection<NFOType> _itemsNFOTypes;

        /// <summary>
        /// Root of the report tree, rebuilt by LoadTreeEntryPoints and walked by
        /// SetSelectedReportPeriod.
        /// </summary>
        public ObservableCollection<NFOType> ItemsNFOTypes
        {
            get => _itemsNFOTypes;
            set
            {
                _itemsNFOTypes = value;
                RaisePropertyChanged(() => this.ItemsNFOTypes);
            }
        }

        private ObservableCollection<ReportType> _itemsReportTypes;
        public ObservableCollection<ReportType> ItemsReportTypes
        {
            get => _itemsReportTypes;
            set
            {
                _itemsReportTypes = value;
                RaisePropertyChanged(() => this.ItemsReportTypes);
            }
        }

        
        private ObservableCollection<ReportPeriodType> _itemsReportPeriodTypes;
        internal ObservableCollection<ReportPeriodType> ItemsReportPeriodTypes
        {
            get => _itemsReportPeriodTypes;
            set
            {
                _itemsReportPeriodTypes = value;
                RaisePropertyChanged(() => this.ItemsReportPeriodTypes);
            }
        }

        private bool _isNew;

        /// <summary>
        /// The setter raises no change notice; the value is meant to be fixed by the constructor.
        /// </summary>
        public bool IsNew
        {
            get => _isNew;
            set => _isNew = value;
        }

        /// <summary>
        /// Set only in edit mode. While non-null, it filters the tree and stops GetEntryPointList
        /// from replacing the current entry point.
        /// </summary>
        private EntryPoint _entryPointForEditPackage;

        public bool TaxomInfoList_IsEnabled
        {
            get => _taxomInfoList_IsEnabled;
            set
            {
                _taxomInfoList_IsEnabled = value;
                RaisePropertyChanged(() => this.TaxomInfoList_IsEnabled);
            }
        }

        /// <summary>
        /// Folder of the package when the edit dialog opened; compared after saving to decide
        /// whether files must be moved.
        /// </summary>
        string _oldDir;

        private bool isSaveOGRN;
        /// <summary>
        /// Reads through to the shared settings when they exist and writes through on set; the
        /// field is only a fallback when no settings are reachable.
        /// </summary>
        public bool IsSaveOGRN
        {
            get
            {
                var parentModel = ServiceLocator.Current.GetInstance<IMainViewModel>() as MainViewModel;
                if (parentModel != null && parentModel.Settings != null)
                {                    
                    this.isSaveOGRN = parentModel.Settings.IsSaveOGRN;
                }

                return isSaveOGRN;
            }
            set
            {                                
                isSaveOGRN = value;
                var parentModel = ServiceLocator.Current.GetInstance<IMainViewModel>() as MainViewModel;
                if (parentModel != null && parentModel.Settings != null)
                {
                    parentModel.Settings.IsSaveOGRN = isSaveOGRN;
                }

            }
        }        
    }
}
