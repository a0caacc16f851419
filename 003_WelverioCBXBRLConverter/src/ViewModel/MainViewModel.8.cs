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
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using CommonServiceLocator;
using Welverio.CB.XBRL_Converter.Log;
using Welverio.CB.XBRL_Converter.Model;
using Welverio.CB.XBRL_Converter.Xbrl_Handle;
using Welverio.CB.XBRLConverter;
using Welverio.CB.XBRLConverter.ViewModel;
using Welverio.WinForms;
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
using Welverio.CB.XBRL_Converter.Converter;
using CommonInfrastructure;
using WMM.Tapioca;
using WMM.Tapioca.Utilities;
using WMM.Tapioca.Instance;
using WMM.ExcelReports;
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
        /// Saves the instance if the tree changed or nothing has been saved yet, then runs schema,
        /// calculation and formula checks against it. The calculation and assertion logs are
        /// written to disk so the log window can reload them later. Errors are never thrown to the
        /// caller: any exception is returned through internalException, and messagesCount is the
        /// sum of calculation and assertion log entries.
        /// </summary>
        private void PerformFormulaValidation(out int messagesCount, out Exception internalException)
        {
            // Both out values are set before the try so that every return path, including a
            // cancelled one, leaves them defined.
            internalException = null;
            messagesCount = 0;
            try
            {
                // An empty OutXBRLFileName means no instance file exists yet, so one must be
                // written even when the tree has no unsaved changes.
                if (Package.ChangesInTreeWereMade || string.IsNullOrEmpty(Package.OutXBRLFileName))
                {
                    // The token is checked between stages. A cancelled run returns with
                    // internalException still null and messagesCount at the count reached so far.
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
                        // The flag is reset only after SaveInstance returns. If saving throws, the
                        // next validation tries to save again.
                        Package.OutXBRLFileName = instance.SaveInstance(Package, false);
                        Package.ChangesInTreeWereMade = false;
                    }
                    catch (Exception ex)
                    {
                        // The original exception is kept as InnerException, because the result
                        // dialog shows the inner message below this one.
                        throw new Exception("Не удалось сформировать документ", ex);
                    }
                }

                string outXbrl = Path.Combine(Package.PathForPackage, Package.OutXBRLFileName);

                string isTemporaryUsedBcPathWasntFound = "";
                // Documents are resolved through a cache under the serialized taxonomy directory
                // for the package version. isTemporaryUsedBcPathWasntFound is passed by ref, and
                // its value is not used afterwards.
                XmlCachingResolver resolver = new XmlCachingResolver(true, Builder.Loader,
                    TreeViewTaxonomyBuilder.GetSerializedDirPath(Package.Version, ref isTemporaryUsedBcPathWasntFound) + @"Tapioca\");
                XbrlDocument xbrl = new XbrlDocument(null, outXbrl, "", "", resolver);
                // Only a document whose root type is "xbrl" is validated. For any other type the
                // method returns with no error and zero messages, and the caller reports success.
                if (xbrl.DocType == "xbrl")
                {
                    if (File.Exists(outXbrl))
                    {
                        if (CurentAsyncOperationCancellationTokenSource.IsCancellationRequested)
                        {
                            return;
                        }

                        BusyContent = "Подготовка таксономии..";

                        // XsdPointEntryName is appended directly to the assembly directory with no
                        // separator, so it is expected to begin with a backslash. The export
                        // method sets it in that form.
                        string baseXsdIRI = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + Package.XsdPointEntryName;

                        InstanceDocument instance = new InstanceDocument(xbrl, resolver, Builder.Loader,
                                                                        baseXsdIRI, Package.CachedDts);
                        // The DTS is loaded once and kept on the package. Later validations pass
                        // it back into InstanceDocument so the taxonomy is not loaded again.
                        if (Package.CachedDts == null)
                        {
                            Package.CachedDts = instance.Dts;
                        }

                        // The check is on the cached DTS, not on the instance just built. A failed
                        // schema load that was cached earlier keeps producing this error until the
                        // cache is replaced.
                        if (Package.CachedDts.SchemaLoadedWithoutMistakes)
                        {
                            if (CurentAsyncOperationCancellationTokenSource.IsCancellationRequested)
                            {
                                return;
                            }

                            BusyContent = "Проверка корректности документа..";

                            // The constructor runs the instance checks. The object is not used
                            // afterwards.
                            ValidateInstance validateInstance = new ValidateInstance(instance, Builder.Loader);

                            if (CurentAsyncOperationCancellationTokenSource.IsCancellationRequested)
                            {
                                return;
                            }

                            BusyContent = "Проверка вычислений..";

                            // Log calculations files (and calculation validation/summation results)
                            LogCalculations smLog = new LogCalculations();
                            // ValidateCalculations does its work in the constructor and writes its
                            // findings into smLog, which is why smLog.Count is read straight
                            // after.
                            ValidateCalculations vc = new WMM.Tapioca.Validate.ValidateCalculations(Package.CachedDts, false, smLog);
                            messagesCount += smLog.Count;

                            // Labels are attached before saving so the stored log already holds
                            // readable concept names when the log window loads it.
                            smLog.LinkConceptLabels(Builder);

                            smLog.SaveToFile(LogCalculations.GetStdLogFile(Package));

                            if (CurentAsyncOperationCancellationTokenSource.IsCancellationRequested)
                            {
                                return;
                            }

                            BusyContent = "Проверка формул..";

                            LogAssertions smAsser = new LogAssertions();
                                // The formula processor gets the same cancellation source, so it
                                // can stop partway. The check after it skips saving a partial
                                // assertion log.
                                FormulaProcessor fp = new FormulaProcessor(Package.CachedDts, false,
                                                             new OperationStartMessage(OperationStartHandler),
                                                             CurentAsyncOperationCancellationTokenSource, smAsser);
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
                internalException = ex;
            }
        }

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

                    // A new token source is created after validation, so a cancellation requested
                    // during the run does not carry over into the next operation. For the same
                    // reason, the IsCancellationRequested check in the dispatcher callback sees
                    // the new source, which is never cancelled at that point.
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
                        else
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
                            // found. Only an exception prevents it.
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

        /// <summary>
        /// Открывает окно с логами проверки формул
        /// </summary>
        private void ShowLastAssertionsEvaluationLogCommandExecute()
        {
            if (Package != null)
            {
                // The formula log is read from the file saved by the last validation, so the
                // window shows the previous run's results even after the application restarts.
                string logFileName = LogAssertions.GetStdLogFile(Package);
                
                if (File.Exists(logFileName))
                {
                    LogAssertions log = new LogAssertions();
                    log.LoadFromFile(logFileName);

                    log.FillUserLogs(ValidationLogControlVM.ErrorList, ValidationLogControlVM.WarningList, ValidationLogControlVM.RequiredList, Builder, Package.XBRLInstance);
                }
                // Filtering runs whether or not a log file exists, so the lists are refiltered
                // even when nothing new was loaded.
                ValidationLogControlVM.FilterLogByMessageRole();

                logFileName = LogCalculations.GetStdLogFile(Package);
                
                if (File.Exists(logFileName))
                {
                    LogCalculations log = new LogCalculations();
                    log.LoadFromFile(logFileName);

                    // Calculation results are shown as a table, unlike assertions, which are split
                    // into error, warning and required lists.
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
            // Open a resizable modal window for the unit list. Its buttons close it through the
            // view model's actions.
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
                // Setting DialogResult on a window opened with ShowDialog also closes it. The
                // explicit Close stays harmless.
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
                // The help box is owned by whichever window is active. SingleOrDefault throws if
                // more than one window reports IsActive.
                MessageBox.Show(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive),
              @"Форма предназначена для отображения списка единиц измерений, используемых в системе, а также для этим списком.
Для добавления новой единицы измерения следует нажать кнопку «Добавить».
Для удаления существующей единицы измерения следует выделить ее в списке и нажать кнопку «Удалить».
",
              "Подсказка", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            };
            windListUnits.Owner = Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive);
            var dialogResult = windListUnits.ShowDialog();
            // ShowDialog returns bool?. Only an explicit true, from the success action, marks the
            // package as changed. Closing the window with its frame button gives false.
            if (dialogResult == true)
            {
                Package.ChangesInPackageWereMade = true;
            }
        }


        /// <summary>
        /// Выйти из приложения
        /// </summary>
        private void ExitCommandExecute()
        {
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
            // The bool result is ignored here. It matters only to callers that need to know
            // whether a filter was saved.
            OpenFilterTreeListCommandExecuteBool(param);
        }

        /// <summary>
        /// Скрывает кнопки управления окном
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var mainWindow = sender as WindowWithButtonHelp;
            if (mainWindow != null)
            {
                // Manual sizing is set once the window has loaded, so content measured at startup
                // does not keep resizing the window.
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
            if (param == null)
            {
                return false;
            }
            try
            {
                // A param that is not an object[] throws InvalidCastException. The catch below
                // logs it and returns false.
                object[] massParams = (object[])param;
                if (massParams.Length != 2)
                {
                    return false;
                }
                TaxonomyReaderApp.TreeViewItem selectedItem = massParams[0] as TaxonomyReaderApp.TreeViewItem;
                RadTreeListView treeView = massParams[1] as RadTreeListView;
                // selectedItem is dereferenced here before the null check in the else branch. A
                // null first element therefore ends in the catch block.
                if (selectedItem.IsFirstLevelTreeElement)
                {
                    // False means the new precision applies only to the facts of this item, not to
                    // the whole instance.
                    SetDecimals(selectedItem, false);
                }
                else if (selectedItem != null && treeView != null)
                {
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
                    wind.HelpAction = () =>
                    {
                        MessageBox.Show(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive),
                        @"Форма предназначена для фильтрации списка элементов оси.
Отметьте допустимые значения в списке и нажните кнопку «Сохранить».",
                        "Подсказка", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    };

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
                        // The filter is read back only after the user confirms. A rejected dialog
                        // leaves the item's stored filter as it was.
                        viewModel.GetFilter();
                        // Clearing IsNodeFilled makes the children rebuild with the new filter the
                        // next time the node is expanded.
                        selectedItem.IsNodeFilled = false;
                        if (selectedItem.Children.Count == 0)
                        {
                            // A node with no children shows no expand arrow. The placeholder child
                            // lets the user expand it again and trigger the reload.
                            selectedItem.Children.Add(TreeViewTaxonomyBuilder.CreateEmptyNodeForArrowToBeShown());
                        }

                        if (selectedItem.IsExpanded)
                        {
                            // Collapsing drops the children that were built with the old filter.
                            selectedItem.IsExpanded = false;
                        }

                        if (viewModel.WasGlobalSave)
                        {
                            // A global save changes filters beyond this item, so every node is
                            // collapsed. This applies whether the dialog ended with success or
                            // rejection.
                            CollapseAllNodes();
                        }
                        return true;
                    }
                    if (viewModel.WasGlobalSave)
                    {
                        CollapseAllNodes();
                    }
                    return false;
                }
            }
            catch (Exception ex)
            {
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
            // Asks for a precision value and applies it either as decimals or as precision, as
            // chosen in the dialog, to the facts in scope. With isForReport true the scope is
            // every fact in the instance. Otherwise it is the facts under the given item.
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

            wind.Owner = Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive);
            // Facts change only after explicit confirmation. Cancelling leaves them and the change
            // flag untouched.
            var dialogResult = wind.ShowDialog();
            if (dialogResult == true)
            {
                List<Fact> facts;
                if (isForReport)
                {
                    facts = Package.XBRLInstance.Facts.ToList();
                }
                else
                {
                    facts = Builder.GetFactsOfReport(item);
                }
                // The value is passed as its string form. IsDecimalSelected decides whether it
                // becomes the decimals attribute or the precision attribute.
                Builder.SetDecimalOrPrecisionToFacts(facts, decimalPrecisionViewmodel.IsDecimalSelected, decimalPrecisionViewmodel.Value.ToString());
                // Marking the tree as changed makes the next validation save a fresh instance
                // first.
                Package.ChangesInTreeWereMade = true;
                if (isForReport)
                {
                    // After a change to the whole report every node is collapsed, so all visible
                    // values reload with the new precision. For a single item only that node is
                    // reset.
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
                        // the tree and copied next to the package. Otherwise the package saves its
                        // own files.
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
                            File.Copy(instanceXmlPath, Package.PathForPackage + Package.Name + ".xml");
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
                                string baseXsdIRI = Path.Combine(Package.PackageRootDir, Package.XsdPointEntryName);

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
                MessageBoxWindow winds =
                        new MessageBoxWindow(new MessageBoxWindowViewModel(
                                                String.Format(
                                                    "При выгрузке таксономии в файл Excel возникла ошибка.{0} {1}",
                                                    Environment.NewLine, ex.ToString()), "Сообщение об ошибке",
                                                true, false, false, true, HelpAction));
                winds.ShowDialog();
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
            CheckCountOfLeafsRequest checkCountOfLeafsRequest = new CheckCountOfLeafsRequest();

            if (item.IsNodeForFilter)
            {

                checkCountOfLeafsRequest = ExportCheckMaxCountOfLeafs(item, token);
            }
            if (checkCountOfLeafsRequest.Result)
            {
                if (!item.IsNodeFilled)
                {
                    // The check needs the children, so any not yet built are loaded. The unload
                    // below puts a collapsed node back as it was.
                    item.ReLoadChildrenNode(Builder, token);
                }
                // A filter node is judged by its own hypercube, so its children are not searched.
                if (!item.IsNodeForFilter && item.Children.Count > 0)
                {
                    foreach (TreeViewItem nodes in item.Children)
                    {
                        checkCountOfLeafsRequest = ExportCheckBranchForMaxCountOfLeafs(nodes, token);
                        if (!checkCountOfLeafsRequest.Result)
                        {
                            break;
                        }
                    }
                }
                // Children are unloaded only when the branch passed. A failing node keeps any
                // children that were loaded.
                if (!item.IsExpanded)
                {
                    item.UnLoadChildrenNode();
                }
            }
            return checkCountOfLeafsRequest;
        }

        /// <summary>
        /// True only when the item's definition has a hypercube with at least one dimension.
        /// Reports without one are skipped by the export check.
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
        /// Counts the member combinations left after the item's filter. More than
        /// Builder.MaxCountOfLeafs marks the report as over the limit. Exactly zero marks it as
        /// having empty typed domains. Both outcomes set Result to false. Items that are not filter
        /// nodes pass.
        /// </summary>
        private CheckCountOfLeafsRequest ExportCheckMaxCountOfLeafs(TreeViewItem item, CancellationToken token)
        {
            CheckCountOfLeafsRequest checkCountOfLeafsRequest = new CheckCountOfLeafsRequest();
            if (item.IsNodeForFilter)
            {
                // A default token is passed here, so building the filter cannot be cancelled by
                // the export token.
                HyperCubeFilter hyperCube = HyperCubeFilter.BuildByDefinition(item.MyHyperCube, Builder, item.Href + item.MyDefinition.ExtendedLinkRole, default(CancellationToken), item.MyDefinition.ExtendedLinkRole);
                // The computed filter is stored on the item, so counting has the side effect of
                // updating its filtered dimensions.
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
        /// Null output lists are replaced with local lists, and a caller passing null would then
        /// never see the results. Only reports with a hypercube are checked. Each report is added
        /// at most once to the list that matches its failure. Cancellation is checked before each
        /// report and stops the loop.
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
                    if (!token.IsCancellationRequested)
                    {
                        CheckCountOfLeafsRequest checkCountOfLeafsRequest = new CheckCountOfLeafsRequest();
                        Logger.Log.Info(string.Format("{0} {1} Начало проверки отчетов на наличие превышения установленного количества разрезов.", DateTime.Now.ToLongDateString(), DateTime.Now.ToLongTimeString()));
                        var stopFullTime = Stopwatch.StartNew();
                        for (int i = 0; i < checkingItems.Count; i++)
                        {
                            if (token.IsCancellationRequested)
                            {
                                break;
                            }
                            TreeViewItem report = checkingItems[i];
                            Logger.Log.Info(string.Format("{0} {1} Начало проверки отчета на наличие превышения установленного количества разрезов. Отчет: {2}", DateTime.Now.ToLongDateString(), DateTime.Now.ToLongTimeString(), report.Name));
                            var stopPartTime = Stopwatch.StartNew();
                            if (HasHyperCube(report))
                            {
                                // Only the top-level report is recorded in the lists, even when
                                // the failing node is deeper in its branch.
                                checkCountOfLeafsRequest = ExportCheckBranchForMaxCountOfLeafs(report, token);


                                if (!checkCountOfLeafsRequest.Result)
                                {
                                    if (checkCountOfLeafsRequest.ResultDetails == CheckCountOfLeafsResult.GreaterThanSetValue)
                                    {
                                        if (!itemsWithHcGreaterThanSetValue.Contains(report))
                                        {
                                            itemsWithHcGreaterThanSetValue.Add(report);
                                        }
                                    }
                                    else if (checkCountOfLeafsRequest.ResultDetails == CheckCountOfLeafsResult.Zeros)
                                    {
                                        if (!itemsWithHcZerosTypedDomains.Contains(report))
                                        {
                                            itemsWithHcZerosTypedDomains.Add(report);
                                        }
                                    }
                                }
                            }
                            stopPartTime.Stop();
                            Logger.Log.Info(string.Format("{0} {1} Окончание проверки отчета на наличие превышения установленного количества разрезов. Отчет: {2}", DateTime.Now.ToLongDateString(), DateTime.Now.ToLongTimeString(), report.Name));
                            Logger.Log.Info(string.Format("Длительность проверки. {0}", stopPartTime.Elapsed.ToString()));
                        }
                        stopFullTime.Stop();

                        Logger.Log.Info(string.Format("{0} {1} Окончание проверки отчетов на наличие превышения установленного количества разрезов.", DateTime.Now.ToLongDateString(), DateTime.Now.ToLongTimeString()));
                        Logger.Log.Info(string.Format("Полная длительность проверки отчетов на наличие превышения установленного количества разрезов. {0}", stopFullTime.Elapsed.ToString()));
                    }
                }
                );
        }
    }
}
