/*
 * Validates the package's XBRL instance, shows the saved validation logs, opens modal dialogs for
 * units, axis filters and decimals, and checks report branches against a maximum number of slices.
 * PerformFormulaValidation saves the tree to a file if it changed, loads that file with the
 * package's cached DTS, runs calculation and formula checks, and writes each log to a standard
 * file beside the package. ShowLastAssertionsEvaluationLogCommandExecute reads those files back
 * into ValidationLogControlVM. The dialogs all use the same pattern: a WindowWithButtonHelp whose
 * view model's Reject and Success actions set DialogResult and close it, owned by the active
 * window. The slice check walks tree nodes on a background task and sorts failing reports into
 * caller-supplied lists. Package, Builder and CurentAsyncOperationCancellationTokenSource are
 * shared by all of these steps.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using CommonServiceLocator;
using Welverio.CB.XBRL_Converter.Log;
using Welverio.CB.XBRL_Converter.Model;
using Welverio.CB.XBRL_Converter.Xbrl_Handle;
using TaxonomyReader;
using TaxonomyReaderApp;
using Telerik.Windows.Controls;
using Diwen.Xbrl;
using Welverio.CB.XBRL_Converter.View;
using System.Windows.Controls;
using WindowWithButtonHelp = Welverio.CB.XBRL_Converter.View.WindowWithButtonHelp;
using TreeViewItem = TaxonomyReaderApp.TreeViewItem;
using System.Linq.Expressions;
using System.Web;
using CommonInfrastructure;
using WMM.Tapioca;
using WMM.Tapioca.Utilities;
using WMM.Tapioca.Instance;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;
using WMM.Tapioca.Formula;
using System.Xml.Linq;
using System.Windows.Controls.Primitives;
using WMM.Tapioca.Validate;
using System.Threading;
using Microsoft.Win32;

namespace Welverio.CB.XBRL_Converter.ViewModel
{
    /// <summary>
    /// View Model for the main window.
    /// </summary>
    public sealed partial class MainViewModel : ViewModelBase, IMainViewModel
    {
        /// <summary>
        /// Reports its outcome through the out parameters and does not throw: messagesCount is the
        /// sum of the calculation and assertion log entries, and internalException holds any
        /// failure. Cancellation is checked between stages. An early return leaves the count at
        /// whatever had been added so far and leaves the exception null.
        /// </summary>
        private void PerformFormulaValidation(out int messagesCount, out Exception internalException)
        {
            internalException = null;
            messagesCount = 0;
            try
            {
                // The instance is rewritten only when the tree was edited or no output file exists
                // yet. Otherwise the file from the previous save is validated as it is.
                if (Package.ChangesInTreeWereMade || string.IsNullOrEmpty(Package.OutXBRLFileName))
                {
                    // If cancelled before saving, the method returns with a count of zero and no
                    // exception.
                    if (CurentAsyncOperationCancellationTokenSource.IsCancellationRequested)
                    {
                        return;
                    }

                    BusyContent = "Выполняется сохранение документа..";

                    try
                    {
                        InstanceCreator instance =
                            new InstanceCreator(GridTreeView, Builder.Facts, Builder.FactValueObjects,
                                Builder.Taxonomy, Builder);
                        // SaveInstance returns the file name, which is stored so later runs can
                        // skip saving. The change flag is cleared only after the save succeeds, so
                        // a failed save is tried again next time.
                        Package.OutXBRLFileName = instance.SaveInstance(Package, false);
                        Package.ChangesInTreeWereMade = false;
                    }
                    catch (Exception ex)
                    {
                        // Wraps the failure in a message about building the document and keeps the
                        // original as the inner exception. The outer catch then passes it to the
                        // caller.
                        throw new Exception("Не удалось сформировать документ", ex);
                    }
                }

                // OutXBRLFileName is relative to the package folder.
                string outXbrl = Path.Combine(Package.PathForPackage, Package.OutXBRLFileName);

                string isTemporaryUsedBcPathWasntFound = "";
                // The resolver is rooted in the Tapioca subfolder of the serialized taxonomy
                // directory for Package.Version. The same resolver is shared by the XbrlDocument
                // and the InstanceDocument below.
                XmlCachingResolver resolver = new XmlCachingResolver(true, Builder.Loader,
                    TreeViewTaxonomyBuilder.GetSerializedDirPath(Package.Version, ref isTemporaryUsedBcPathWasntFound) + @"Tapioca\");
                XbrlDocument xbrl = new XbrlDocument(null, outXbrl, "", "", resolver);
                // Only a document whose DocType is "xbrl" is validated. For any other type the
                // method ends with zero messages and no exception.
                if (xbrl.DocType == "xbrl")
                {
                    if (File.Exists(outXbrl))
                    {
                        if (CurentAsyncOperationCancellationTokenSource.IsCancellationRequested)
                        {
                            return;
                        }

                        BusyContent = "Подготовка таксономии..";

                        // GetDirectoryName returns the folder without a trailing separator, and
                        // the name is appended by plain concatenation. So XsdPointEntryName must
                        // begin with a separator to form a valid path.
                        string baseXsdIRI = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + Package.XsdPointEntryName;

                        // The cached DTS is passed in. On the first run it is null, and the DTS
                        // built here is stored in Package for later validations of the same
                        // package.
                        InstanceDocument instance = new InstanceDocument(xbrl, resolver, Builder.Loader,
                                                                        baseXsdIRI, Package.CachedDts);
                        if (Package.CachedDts == null)
                        {
                            Package.CachedDts = instance.Dts;
                        }

                        // A taxonomy that loaded with errors stops validation with an exception,
                        // which reaches the caller through internalException.
                        if (Package.CachedDts.SchemaLoadedWithoutMistakes)
                        {
                            if (CurentAsyncOperationCancellationTokenSource.IsCancellationRequested)
                            {
                                return;
                            }

                            BusyContent = "Проверка корректности документа..";

                            ValidateInstance validateInstance = new ValidateInstance(instance, Builder.Loader);

                            if (CurentAsyncOperationCancellationTokenSource.IsCancellationRequested)
                            {
                                return;
                            }

                            BusyContent = "Проверка вычислений..";

                            // Log calculations files (and calculation validation/summation results)
                            LogCalculations smLog = new LogCalculations();
                            // Calculation findings are collected in smLog. For example, 3
                            // calculation entries here plus 5 assertion entries below give a
                            // messagesCount of 8.
                            ValidateCalculations vc = new WMM.Tapioca.Validate.ValidateCalculations(Package.CachedDts, false, smLog);
                            messagesCount += smLog.Count;

                            // Entries are linked to concept labels from Builder before the log is
                            // written, so the saved file carries them.
                            smLog.LinkConceptLabels(Builder);

                            // Saved to the standard path for this package.
                            // ShowLastAssertionsEvaluationLogCommandExecute reads the file back
                            // from the same path.
                            smLog.SaveToFile(LogCalculations.GetStdLogFile(Package));

                            if (CurentAsyncOperationCancellationTokenSource.IsCancellationRequested)
                            {
                                return;
                            }

                            BusyContent = "Проверка формул..";

                            LogAssertions smAsser = new LogAssertions();
                                // The processor receives the shared token source so it can see
                                // cancellation, and OperationStartHandler so it can report each
                                // step it starts.
                                FormulaProcessor fp = new FormulaProcessor(Package.CachedDts, false,
                                                             new OperationStartMessage(OperationStartHandler),
                                                             CurentAsyncOperationCancellationTokenSource, smAsser);
                                // On cancellation after the formula run, the assertion log is
                                // neither counted nor saved. Any assertion file from an earlier
                                // run stays on disk.
                                if (CurentAsyncOperationCancellationTokenSource.IsCancellationRequested)
                                {
                                    return;
                                }

                                messagesCount += smAsser.Count;

                                smAsser.LinkConceptLabels(Builder);
                                
                                smAsser.SaveToFile(LogAssertions.GetStdLogFile(Package));
                        }
                        else
                        {
                            throw new Exception("Таксономия описана некорректно");
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including the wrapped save error and the taxonomy error, is handed
                // to the caller. messagesCount keeps whatever had been added before the failure.
                internalException = ex;
            }
        }

        /// <summary>
        /// Открывает окно с логами проверки формул
        /// </summary>
        private void ShowLastAssertionsEvaluationLogCommandExecute()
        {
            // Does nothing when no package is loaded.
            if (Package != null)
            {
                string logFileName = LogAssertions.GetStdLogFile(Package);
                
                // The assertion log is loaded only if its file exists. Its entries are split into
                // the error, warning and required lists of the log view model.
                if (File.Exists(logFileName))
                {
                    LogAssertions log = new LogAssertions();
                    log.LoadFromFile(logFileName);

                    log.FillUserLogs(ValidationLogControlVM.ErrorList, ValidationLogControlVM.WarningList, ValidationLogControlVM.RequiredList, Builder, Package.XBRLInstance);
                }
                // The role filter is applied even when no assertion file was found, so it works on
                // whatever the lists already hold.
                ValidationLogControlVM.FilterLogByMessageRole();

                logFileName = LogCalculations.GetStdLogFile(Package);
                
                if (File.Exists(logFileName))
                {
                    LogCalculations log = new LogCalculations();
                    log.LoadFromFile(logFileName);

                    // The calculation log becomes a table that labels entries from Builder and the
                    // package instance. If the file is missing, the previous table stays in place.
                    DataTable tbl = log.ConvertToDataTable(Builder, Package.XBRLInstance);
                    ValidationLogControlVM.СalculationTable = tbl;
                }
            }
        }


        /// <summary>
        ///     Возникает при препровсерке документа Xbrl на соответствии документу xsd
        /// </summary>
        private void ValidationHandler(object sender, ValidationEventArgs e)
        {
        }


        /// <summary>
        ///     Обновляет список единиц измерений (добавление и удаление единиц измерений)
        /// </summary>
        private void UpdateListUnitsCommandExecute()
        {
            // Modal editor for the unit list. Editing happens in ListUnitsViewModel; this method
            // only learns whether the user confirmed.
            var windListUnits =
          new WindowWithButtonHelp
          {
              ShowInTaskbar = true,
              Topmost = false,
              WindowState = WindowState.Normal,
              Width = 490,
              Height = 300,
              MinWidth = 490,
              MinHeight = 300,
              WindowStartupLocation = WindowStartupLocation.CenterScreen,
              Content = new ListUnits(new ListUnitsViewModel())
              {

              },
              Title = "Единицы измерений"
          };
            ((UserControl)windListUnits.Content).HorizontalAlignment = HorizontalAlignment.Stretch;
            ((UserControl)windListUnits.Content).VerticalAlignment = VerticalAlignment.Stretch;
            ((ListUnitsViewModel)((UserControl)windListUnits.Content).DataContext).RejectAction = () =>
            {
                // Setting DialogResult decides the value ShowDialog returns below.
                windListUnits.DialogResult = false;
                windListUnits.Close();
            };

            ((ListUnitsViewModel)((UserControl)windListUnits.Content).DataContext).SuccessAction = () =>
            {
                windListUnits.DialogResult = true;
                windListUnits.Close();

            };

            windListUnits.HelpAction = () =>
            {
                // SingleOrDefault gives null when no window is active, so the message box then has
                // no owner.
                MessageBox.Show(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive),
              @"Форма предназначена для отображения списка единиц измерений, используемых в системе, а также для этим списком.
Для добавления новой единицы измерения следует нажать кнопку «Добавить».
Для удаления существующей единицы измерения следует выделить ее в списке и нажать кнопку «Удалить».
",
              "Подсказка", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            };
            // The dialog is owned by whichever window is active; if none is active, it has no
            // owner.
            windListUnits.Owner = Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive);
            var dialogResult = windListUnits.ShowDialog();
            if (dialogResult == true)
            {
                // Only a confirmed dialog marks the package as changed. Cancelling leaves the flag
                // as it was.
                Package.ChangesInPackageWereMade = true;
            }
        }


        /// <summary>
        /// Выйти из приложения
        /// </summary>
        private void ExitCommandExecute()
        {
            // Closes the main window, so its own closing handlers run the usual shutdown path.
            Application.Current.MainWindow.Close();
        }

        /// <summary>
        /// Открывает окно настройки фильтров
        /// </summary>
        /// <param name="param">
        /// массив еэлементов, содержащий:
        /// 1. Выбранную строчку в дереве с таксономиейы
        /// 2. Визуальный элемент - дервеню Нужен, чтобы определить, что будет выполняться для выбранного элемента: часть таксономии или отчет
        /// </param>
        private void OpenFilterTreeListCommandExecute(object param)
        {
            // The bool result is dropped; the command needs only the side effects.
            OpenFilterTreeListCommandExecuteBool(param);
        }

        /// <summary>
        /// Скрывает кнопки управления окном
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Only a WindowWithButtonHelp sender is affected. Switching to manual sizing stops the
            // window from resizing itself to fit its content after it loads.
            var mainWindow = sender as WindowWithButtonHelp;
            if (mainWindow != null)
            {
                mainWindow.SizeToContent = SizeToContent.Manual;
            }
        }

        /// <summary>
        /// Открывает окно настройки фильтров
        /// </summary>
        /// <param name="param">
        /// массив елементов, содержащий:
        /// 1. Выбранную строчку в дереве с таксономиейы
        /// 2. Визуальный элемент - дервеню Нужен, чтобы определить, что будет выполняться для выбранного элемента: часть таксономии или отчет
        /// </param>
        private bool OpenFilterTreeListCommandExecuteBool(object param)
        {
            // param must be an object[] of exactly two items: the selected tree item and the
            // RadTreeListView. A null or wrong-length array returns false. A non-array param
            // throws a cast exception, which is logged below and also returns false.
            if (param == null)
            {
                return false;
            }
            try
            {
                object[] massParams = (object[])param;
                if (massParams.Length != 2)
                {
                    return false;
                }
                // The as casts produce null when an element has the wrong type.
                TaxonomyReaderApp.TreeViewItem selectedItem = massParams[0] as TaxonomyReaderApp.TreeViewItem;
                RadTreeListView treeView = massParams[1] as RadTreeListView;
                // A first-level element opens the decimals dialog for that element's facts instead
                // of the filter dialog. In that case the method returns false.
                if (selectedItem.IsFirstLevelTreeElement)
                {
                    SetDecimals(selectedItem, false);
                }
                else if (selectedItem != null && treeView != null)
                {
                    // The filter key is Href followed by ExtendedLinkRole.
                    // ExportCheckMaxCountOfLeafs builds the same key for
                    // HyperCubeFilter.BuildByDefinition, so filters saved here are the ones the
                    // slice check reads.
                    FilterViewModel viewModel =
                        new FilterViewModel(selectedItem.MyHyperCube,
                                            selectedItem.Href + selectedItem.MyDefinition.ExtendedLinkRole, selectedItem.MyDefinition.ExtendedLinkRole)
                        {
                            ActionSetCustomSettings = SetSettingsCommandExecute
                        };
                    var wind =
                        new WindowWithButtonHelp
                        {
                            ShowInTaskbar = true,
                            ResizeMode = ResizeMode.CanResize,
                            Topmost = false,
                            WindowState = WindowState.Normal,
                            Width = 550,
                            MinWidth = 450,
                            MinHeight = 400,
                            Height = 650,
                            WindowStartupLocation = WindowStartupLocation.CenterScreen,
                            Content = new FilterControl(viewModel),
                            Title = "Настройка фильтров",
                            SizeToContent = SizeToContent.Manual
                        };
                    ((UserControl)wind.Content).HorizontalAlignment = HorizontalAlignment.Stretch;
                    ((UserControl)wind.Content).VerticalAlignment = VerticalAlignment.Stretch;
                    // The help button explains that allowed axis members are checked and then
                    // saved.
                    wind.HelpAction = () =>
                    {
                        MessageBox.Show(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive),
                        @"Форма предназначена для фильтрации списка элементов оси.
Отметьте допустимые значения в списке и нажните кнопку «Сохранить».",
                        "Подсказка", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    };

                    // The Reject and Success actions set DialogResult, which ShowDialog returns,
                    // and then close the window.
                    viewModel.RejectAction = () =>
                    {
                        wind.DialogResult = false;
                        wind.Close();
                    };
                    viewModel.SuccessAction = () =>
                    {
                        wind.DialogResult = true;
                        wind.Close();
                    };
                    wind.Owner = Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive);
                    var dialogResult = wind.ShowDialog();
                    if (dialogResult == true)
                    {
                        // Once confirmed, the filter is applied and the node is marked unfilled so
                        // its children are rebuilt on the next expand.
                        viewModel.GetFilter();
                        selectedItem.IsNodeFilled = false;
                        if (selectedItem.Children.Count == 0)
                        {
                            // A childless node gets a placeholder child so the expand arrow still
                            // appears and the user can reload it.
                            selectedItem.Children.Add(TreeViewTaxonomyBuilder.CreateEmptyNodeForArrowToBeShown());
                        }

                        // Collapsing the node ensures the next expand rebuilds its children with
                        // the new filter.
                        if (selectedItem.IsExpanded)
                        {
                            selectedItem.IsExpanded = false;
                        }

                        // A global save can affect every branch, so the whole tree is collapsed.
                        if (viewModel.WasGlobalSave)
                        {
                            CollapseAllNodes();
                        }
                        return true;
                    }
                    // A global save is also honoured when the dialog is cancelled, since it may
                    // already have been stored before the cancel.
                    if (viewModel.WasGlobalSave)
                    {
                        CollapseAllNodes();
                    }
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Errors are written to the log only, not shown to the user, and the method
                // returns false.
                Logger.Log.Error("OpenFilterTreeListCommandExecuteBool", ex);
            }

            return false;
        }

        ///  <summary>
        /// Конфигурирует для заданного набора задатов разрядность значений фактов
        ///  </summary>
        /// <param name="item">Текущий элемент таксономии</param>
        /// <param name="isForReport">
        /// 1 - это отчет;
        /// 0 - это какая-то часть отчета
        /// </param>
        private void SetDecimals(TaxonomyReaderApp.TreeViewItem item, bool isForReport)
        {
            // Asks the user for a decimals or precision value and applies it to facts. With
            // isForReport true it uses every fact in the instance; otherwise it uses only the
            // facts of item's report.
            var decimalPrecisionViewmodel = new DecimalPrecisionViewModel();
            var wind =
                    new WindowWithButtonHelp
                    {
                        ShowInTaskbar = true,
                        ResizeMode = ResizeMode.CanResize,
                        Topmost = false,
                        WindowState = WindowState.Normal,
                        MaxWidth = 300,
                        MinWidth = 300,
                        MinHeight = 135,
                        MaxHeight = 135,
                        WindowStartupLocation = WindowStartupLocation.CenterScreen,
                        Content =
                                new DecimalPrecisionControl(decimalPrecisionViewmodel),
                        Title = "Установка разрядности",
                        SizeToContent = SizeToContent.Manual
                    };
            ((UserControl)wind.Content).HorizontalAlignment = HorizontalAlignment.Stretch;
            ((UserControl)wind.Content).VerticalAlignment = VerticalAlignment.Stretch;
            wind.HelpAction = () =>
            {
                MessageBox.Show(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive),
                @"Форма предназначена для установки разрядности.
Введите разрядность и нажмите кнопку «Установить».",
                "Подсказка", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            };

            decimalPrecisionViewmodel.RejectAction = () =>
            {
                wind.DialogResult = false;
                wind.Close();
            };
            decimalPrecisionViewmodel.SuccessAction = () =>
            {
                wind.DialogResult = true;
                wind.Close();
            };

            // The dialog is owned by whichever window is active; if none is active, it has no
            // owner.
            wind.Owner = Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive);
            var dialogResult = wind.ShowDialog();
            if (dialogResult == true)
            {
                // Facts are changed only after confirmation.
                List<Fact> facts;
                if (isForReport)
                {
                    facts = Package.XBRLInstance.Facts.ToList();
                }
                else
                {
                    facts = Builder.GetFactsOfReport(item);
                }
                // IsDecimalSelected chooses between setting decimals and setting precision. The
                // numeric value is passed on as text.
                Builder.SetDecimalOrPrecisionToFacts(facts, decimalPrecisionViewmodel.IsDecimalSelected, decimalPrecisionViewmodel.Value.ToString());
                // Marks the tree as changed, so the next PerformFormulaValidation saves the
                // instance again before validating.
                Package.ChangesInTreeWereMade = true;
                if (isForReport)
                {
                    // Every fact may have changed, so all nodes are collapsed. For a single
                    // report, only that node is reset so it reloads on the next expand.
                    CollapseAllNodes();
                }
                else
                {
                    item.IsNodeFilled = false;
                    if (item.IsExpanded)
                    {
                        item.IsExpanded = false;
                    }
                }
            }
        }

        /// <summary>
        /// Проверяет позиции дерева таксономии, для которых был произведен выбор, на превышение допустимого количества разрезов отчетов;
        /// </summary>
        /// <param name="item"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        private CheckCountOfLeafsRequest ExportCheckBranchForMaxCountOfLeafs(TreeViewItem item, CancellationToken token)
        {
            // Depth-first check of one branch. A filter node is checked directly and its children
            // are not visited. Other nodes pass on the result of their children. Whether the walk
            // continues past a non-filter node depends on the Result of a newly created request.
            CheckCountOfLeafsRequest checkCountOfLeafsRequest = new CheckCountOfLeafsRequest();

            if (item.IsNodeForFilter)
            {

                // Checks the leaf count of this filter node against Builder.MaxCountOfLeafs.
                checkCountOfLeafsRequest = ExportCheckMaxCountOfLeafs(item, token);
            }
            if (checkCountOfLeafsRequest.Result)
            {
                if (!item.IsNodeFilled)
                {
                    // Children are loaded on demand so the walk can reach nodes the user never
                    // expanded.
                    item.ReLoadChildrenNode(Builder, token);
                }
                if (!item.IsNodeForFilter && item.Children.Count > 0)
                {
                    foreach (TreeViewItem nodes in item.Children)
                    {
                        // The first failing child stops the loop and its result goes up the tree.
                        // If no child fails, the last child's result is returned.
                        checkCountOfLeafsRequest = ExportCheckBranchForMaxCountOfLeafs(nodes, token);
                        if (!checkCountOfLeafsRequest.Result)
                        {
                            break;
                        }
                    }
                }
                // Children loaded only for the check are unloaded again from collapsed nodes, so
                // the visible tree is left as it was.
                if (!item.IsExpanded)
                {
                    item.UnLoadChildrenNode();
                }
            }
            return checkCountOfLeafsRequest;
        }

        /// <summary>
        /// True only when the item's definition has a hypercube with at least one dimension. Null
        /// items or definitions give false.
        /// </summary>
        private bool HasHyperCube(TreeViewItem item)
        {
            var hasHyperCube = false;
            if (item != null && item.MyDefinition != null)
            {
                HyperCubeBO hyperCube = TreeViewTaxonomyBuilder.GetHyperCubeAll(item.MyDefinition);
                hasHyperCube = hyperCube != null && hyperCube.Dimensions != null && hyperCube.Dimensions.Count > 0;
            }
            return hasHyperCube;
        }

        /// <summary>
        /// Builds the hypercube filter for a filter node, stores the filtered dimensions on the
        /// item, and counts their member leaves. The count is not cancellable, because a default
        /// token is passed. For example, with MaxCountOfLeafs 1000, a count of 1500 gives
        /// GreaterThanSetValue, 0 gives Zeros, and 200 leaves the request as newly created.
        /// </summary>
        private CheckCountOfLeafsRequest ExportCheckMaxCountOfLeafs(TreeViewItem item, CancellationToken token)
        {
            CheckCountOfLeafsRequest checkCountOfLeafsRequest = new CheckCountOfLeafsRequest();
            if (item.IsNodeForFilter)
            {
                HyperCubeFilter hyperCube = HyperCubeFilter.BuildByDefinition(item.MyHyperCube, Builder, item.Href + item.MyDefinition.ExtendedLinkRole, default(CancellationToken), item.MyDefinition.ExtendedLinkRole);
                // Storing the filtered dimensions on the item is a side effect that stays after
                // the check.
                item.FilteredDimensions = hyperCube.GetHyperCubeFilter();
                long countOfLeafs = TreeViewTaxonomyBuilder.CountNumOfMemberLeafs(item.FilteredDimensions);
                if (countOfLeafs > Builder.MaxCountOfLeafs)
                {
                    checkCountOfLeafsRequest.Result = false;
                    checkCountOfLeafsRequest.ResultDetails = CheckCountOfLeafsResult.GreaterThanSetValue;
                }
                else if (countOfLeafs == 0)
                {
                    checkCountOfLeafsRequest.Result = false;
                    checkCountOfLeafsRequest.ResultDetails = CheckCountOfLeafsResult.Zeros;
                }
            }
            return checkCountOfLeafsRequest;
        }

        /// <summary>
        /// Runs the slice check for each report on a thread-pool task and adds each failing report
        /// to one of the two result lists. Replacing a null argument with a new list means those
        /// results are not visible to the caller. The lists are changed on the task's thread, so
        /// the caller should await the task before reading them.
        /// </summary>
        private Task ExportCheckBranchesForExceedingMaxCountOfLeaves(List<TreeViewItem> checkingItems, List<TreeViewItem> itemsWithHcGreaterThanSetValue, List<TreeViewItem> itemsWithHcZerosTypedDomains, CancellationToken token)
        {
            if (checkingItems == null)
            {
                checkingItems = new List<TreeViewItem>();
            }
            if (itemsWithHcGreaterThanSetValue == null)
            {
                itemsWithHcGreaterThanSetValue = new List<TreeViewItem>();
            }
            if (itemsWithHcZerosTypedDomains == null)
            {
                itemsWithHcZerosTypedDomains = new List<TreeViewItem>();
            }
            return Task.Factory.StartNew(() =>
                {
                    // A token cancelled before the task starts means nothing is checked and
                    // nothing is logged.
                    if (!token.IsCancellationRequested)
                    {
                        CheckCountOfLeafsRequest checkCountOfLeafsRequest = new CheckCountOfLeafsRequest();
                        Logger.Log.Info(string.Format("{0} {1} Начало проверки отчетов на наличие превышения установленного количества разрезов.", DateTime.Now.ToLongDateString(), DateTime.Now.ToLongTimeString()));
                        var stopFullTime = Stopwatch.StartNew();
                        for (int i = 0; i < checkingItems.Count; i++)
                        {
                            // Cancellation is checked between reports. The result lists keep the
                            // reports classified up to that point.
                            if (token.IsCancellationRequested)
                            {
                                break;
                            }
                            TreeViewItem report = checkingItems[i];
                            Logger.Log.Info(string.Format("{0} {1} Начало проверки отчета на наличие превышения установленного количества разрезов. Отчет: {2}", DateTime.Now.ToLongDateString(), DateTime.Now.ToLongTimeString(), report.Name));
                            var stopPartTime = Stopwatch.StartNew();
                            // Reports without a dimensioned hypercube are skipped, but their
                            // start, end and duration are still logged.
                            if (HasHyperCube(report))
                            {
                                checkCountOfLeafsRequest = ExportCheckBranchForMaxCountOfLeafs(report, token);


                                if (!checkCountOfLeafsRequest.Result)
                                {
                                    if (checkCountOfLeafsRequest.ResultDetails == CheckCountOfLeafsResult.GreaterThanSetValue)
                                    {
                                        // The Contains check keeps a report from being added
                                        // twice, for example when it appears twice in
                                        // checkingItems or the list was already filled.
                                        if (!itemsWithHcGreaterThanSetValue.Contains(report))
                                        {
                                            itemsWithHcGreaterThanSetValue.Add(report);
                                        }
                                    }
                                    else if (checkCountOfLeafsRequest.ResultDetails == CheckCountOfLeafsResult.Zeros)
                                    {
                                        // Zeros means the filter leaves no member leaves, such as
                                        // typed domains with no values.
                                        if (!itemsWithHcZerosTypedDomains.Contains(report))
                                        {
                                            itemsWithHcZerosTypedDomains.Add(report);
                                        }
                                    }
                                }
                            }
                            stopPartTime.Stop();
                            Logger.Log.Info(string.Format("{0} {1} Окончание проверки отчета на наличие превышения установленного количества разрезов. Отчет: {2}", DateTime.Now.ToLongDateString(), DateTime.Now.ToLongTimeString(), report.Name));
                            // Logs how long this one report took; the total for all reports is
                            // logged after the loop.
                            Logger.Log.Info(string.Format("Длительность проверки. {0}", stopPartTime.Elapsed.ToString()));
                        }
                        stopFullTime.Stop();

                        Logger.Log.Info(string.Format("{0} {1} Окончание проверки отчетов на наличие превышения установленного количества разрезов.", DateTime.Now.ToLongDateString(), DateTime.Now.ToLongTimeString()));
                        // Total time for all reports checked, including any stopped early by
                        // cancellation.
                        Logger.Log.Info(string.Format("Полная длительность проверки отчетов на наличие превышения установленного количества разрезов. {0}", stopFullTime.Elapsed.ToString()));
                    }
                }
                );
        }
    }
}
