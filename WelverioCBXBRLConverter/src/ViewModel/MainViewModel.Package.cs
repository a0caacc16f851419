/*
 * Runs the main view model's package lifecycle: it builds the taxonomy tree and loads stored XBRL
 * values, closes a package with optional saving, creates and saves packages, filters by fact data
 * and compares periods. Each long operation sets IsBusy and BusyContent, runs its work through
 * Task.Factory.StartNew, and after the await updates controls and shows message boxes in the
 * calling context. Package, Builder, GridTreeView and the cancellation token sources are
 * view-model state shared across these steps. Closing goes through SavePackageAsync, and creating
 * a new package first closes the current one before calling AddPackageExecute.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Windows.Input;
using System.Data;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Diwen.Xbrl;
using System.Threading;
using System.Threading.Tasks;

using Telerik.Windows.Controls;
using Welverio.CB.XBRL_Converter.Log;
using Welverio.CB.XBRL_Converter.Model;
using Welverio.CB.XBRL_Converter.Xbrl_Handle;
using CommonInfrastructure;


namespace Welverio.CB.XBRL_Converter.ViewModel
{
    public sealed partial class MainViewModel : ViewModelBase, IMainViewModel
    {
        /// <summary>
        /// Builds the tree on a background task and then binds it to lTree; errors inside the task
        /// are kept in msg instead of thrown, so the tree is still bound and the message is shown
        /// afterwards. The two change flags passed in are written back at the end, replacing
        /// whatever the build and load left.
        /// </summary>
        public async void GetAsyncTreeViewElements(string path, bool changesInTreeWereMadeOld, bool changesInPackageWereMadeOld, RadTreeListView lTree, string outXBRLFileName = null)
        {
            // Stays empty on success; any other value makes the error box appear after the tree is
            // bound.
            string msg = string.Empty;
            try
            {
                IsBusy = true;
                BusyContent = "Построение таксономии...";

                await Task.Factory.StartNew(() => 
                {
                    try
                    {
                        // path is appended to the executable's directory with no separator added,
                        // so it has to begin with one.
                        string pathCatalog = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + path;

                        #region Базовые значения

                        // Units already present in the package are reused by their measure; a
                        // missing one is created here but not added to Package.Units.
                        Unit unitRUBParam = Package.Units.FirstOrDefault(u => u.Measure == "iso4217:RUB");
                        if (unitRUBParam == null)
                        {
                            unitRUBParam = new Unit("RUB", "iso4217:RUB");
                        }

                        Unit unitPureParam = Package.Units.FirstOrDefault(u => u.Measure == "xbrli:pure");
                        if (unitPureParam == null)
                        {
                            unitPureParam = new Unit("pure", "xbrli:pure");
                        }

                        Unit unitSharesParam = Package.Units.FirstOrDefault(u => u.Measure == "xbrli:shares");
                        if (unitSharesParam == null)
                        {
                            unitSharesParam = new Unit("shares", "xbrli:shares");
                        }

                        #endregion

                        // The period end and the day before the period start are passed, so a
                        // period starting on the 1st hands the builder the last day of the
                        // previous month.
                        Builder =
                            new TreeViewTaxonomyBuilder(pathCatalog, Package.CurrentContextPeriod.EndDate,
                                Package.CurrentContextPeriod.StartDate.AddDays(-1.0), unitRUBParam, unitPureParam, unitSharesParam, Package.Version, Package.CatalogPath);
                        // Clearing first means that if GetTreeViewItems throws, no stale tree from
                        // the previous package stays in GridTreeView.
                        GridTreeView = null;
                        GridTreeView = Builder.GetTreeViewItems();
                        CurrentTreeViewItem = null;

                        #region Если файл для загрузки назначен(случай "открыть пакет", то файл берется из пакета, а если создать "новый пакет"
                        // An explicit file name wins over the package's own; only null falls back,
                        // so an empty explicit name skips loading entirely.
                        if (!string.IsNullOrEmpty(outXBRLFileName ?? Package.OutXBRLFileName))
                        {
                            if (File.Exists(string.Concat(Package.PathForPackage, "\\", outXBRLFileName ?? Package.OutXBRLFileName)))
                            {
                                BusyContent = "Загрузка значений...";
                                // A fresh token source is made for each load and stored in a
                                // property, so the token is reachable outside this method.
                                TokenSourceForLoadValue = new CancellationTokenSource();

                                ParseCSV parseCsv = new ParseCSV(Package, Builder, null, null);
                                Diwen.Xbrl.Instance inst = null;
                                int loadCount = 0;

                                // A false result ends only this lambda, not the method, so
                                // execution still continues to the binding block below with the
                                // newly built, empty tree.
                                if (!parseCsv.LoadAllFromXbrl(string.Concat(Package.PathForPackage, "\\", outXBRLFileName ?? Package.OutXBRLFileName), this, true,
                                    TokenSourceForLoadValue.Token, ref inst, ref loadCount, false))
                                {
                                    IsBusy = false;
                                    return;
                                }

                                // A file named by the caller is removed once its values are read;
                                // a failed delete is ignored and the load goes on.
                                if (outXBRLFileName != null)
                                {
                                    try
                                    {
                                        if (File.Exists(string.Concat(Package.PathForPackage, "\\", outXBRLFileName)))
                                        {
                                            File.Delete(string.Concat(Package.PathForPackage, "\\", outXBRLFileName));
                                        }
                                    }
                                    catch (Exception ex)
                                    { }
                                }

                                int updatedValuesCount = 0;
                                // Values read from the file are applied to the tree nodes, and the
                                // number updated is returned through the ref counter.
                                parseCsv.LoadValueNew(true, TokenSourceForLoadValue.Token, ref updatedValuesCount, null, false);

                                // Entries that matched no tree branch are only logged at debug
                                // level; they do not fail the load.
                                foreach (CsvValues f in parseCsv.LCsvValues.Where(f => !f.IsFindNode))
                                {
                                    Logger.Log.Debug(string.Format(@"Не найдена ветка дерева с ключом:
                            Ключ {0}
                            Значение {1}", f.Key, f.Value));
                                }
                            }
                        }
                        #endregion
                    }
                    #region catch
                    catch (Exception ex)
                    {
                        msg = ex.Message;
                    }
                    #endregion
                });

                #region Обработка в потоке Wpf
                {
                    lTree.ItemsSource = null;//обнуляем иначе виртуализация не работает
                    lTree.ItemsSource = GridTreeView;

                    // Scrolling is activated before its state is checked.
                    ActivateScroll();
                    CheckScroll();

                    IsBusy = false;

                    if (msg != string.Empty)
                    {
                        // The single active window becomes the owner; with no active window the
                        // box is shown without an owner.
                        MessageBox.Show(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive), "Причина :\r\n" + msg,
                                        "Ошибка!", MessageBoxButton.OK, MessageBoxImage.Error);
                    }

                    #region Изменения, внесенные в таксономию, нужно сохранить для ранее открытового пакета, если не был (создать новый)
                    // These flags are restored from the caller's values only after the tree is
                    // bound.
                    Package.ChangesInTreeWereMade = changesInTreeWereMadeOld;
                    Package.ChangesInPackageWereMade = changesInPackageWereMadeOld;
                    #endregion
                }
                #endregion
            }
            catch (Exception ex)
            {
                // Reached only by failures outside the background task, such as binding or
                // scrolling, since errors inside it go to msg.
                Logger.Log.Error("GetAsyncTreeViewElements", ex);
                IsBusy = false;
            }
        }

        /// <summary>
        /// Returns false only when the user picks Cancel in the save prompt; every other path,
        /// including no open package and a declined first confirmation, returns true.
        /// </summary>
        public async Task<bool> ClosePackageCommandExecute_(bool messAboutClosePackage)
        {
            if (Package != null)
            {      
                if (messAboutClosePackage)
                {
                    if (MessageBox.Show(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive), string.Format("Закрыть пакет \"{0}\" ? ", Package.Name),
                        "Закрытие пакета", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
                        return true;
                }

                // OK is the default, so a package with no unsaved changes is closed without asking
                // and without saving.
                MessageBoxResult result = MessageBoxResult.OK;
                bool shouldSave = false;

                if (Package.ChangesInTreeWereMade || Package.ChangesInPackageWereMade)
                {
                    result = MessageBox.Show(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive),
                        string.Format("Сохранить пакет \"{0}\" перед закрытием?", Package.Name), "Сохранение пакета", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);

                    // Only Yes saves; No still closes, because result is then not Cancel.
                    if (result == MessageBoxResult.Yes)
                        shouldSave = true;
                }

                if (result != MessageBoxResult.Cancel)
                {
                    try
                    {
                        // Close operations run even when nothing is saved, so Package is checked
                        // for null again below.
                        await SavePackageAsync(shouldSave);

                        this.AddFootNote_Text = "";
                        this.AddFootNoteVisibility = Visibility.Collapsed;
                        if (Package != null)
                            Package.FootNoteLink = null;

                        if (this.ListFootNotes != null)
                        {
                            this.ListFootNotes.Clear();
                            this.ListFootNotes = null;
                        }

                        #region Очищаем таблицу ошибок импорта XML
                        // Import and validation logs are cleared so messages from the closed
                        // package do not show for the next one.
                        this.LstLogLoadCsv.Clear();

                        if(ValidationLogControlVM != null)
                            ValidationLogControlVM.ClearAll();
                        #endregion 
                    }
                    catch (Exception ex)
                    {
                        // After a failure the method still returns true, and the footnote and log
                        // cleanup that follow the failing step are skipped.
                        IsBusy = false;

                        MessageBox.Show(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive),
                            string.Format("Ошибка сохранения пакета \"{0}\" (Подробности в лог-файле)", Package != null ? Package.Name : ""),
                            "Ошибка!", MessageBoxButton.OK, MessageBoxImage.Error);
                        Logger.Log.Error("Ошибка сохранения пакета : ", ex);
                    }

                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
                return true;
        }

        /// <summary>
        /// param must be the RadTreeListView; any other type throws on the cast, and the empty
        /// catch swallows this together with every other error.
        /// </summary>
        private async void NewPackageCommandExecute(object param)
        {
            try
            {
                #region Очищаем журнал сообщений от предыдущего сеанса управления пакетом
                LstLogLoadCsv.Clear();
                #endregion

                if (param != null)
                {
                    var lTree = (RadTreeListView)param;

                    #region Создаем новый пакет и загружаем в него выбранную таксономию
                    if (Package != null)
                    {
                        //перед созданием пакета нужно закрыть предыдущий 
                        if (MessageBox.Show(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive),
                                            string.Format("При создании нового пакета, текущий открытый пакет \"{0}\" будет закрыт. Создать?", Package.Name),
                                            "Создание нового пакета", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
                            return;

                        // The close is called without its own confirmation because the user has
                        // just confirmed here; a cancelled save prompt stops the new package from
                        // being created.
                        if (await ClosePackageCommandExecute_(false) == false)
                            return;

                        AddPackageExecute(lTree, true);

                    }
                    else
                    {
                        AddPackageExecute(lTree, true);
                    }
                    #endregion

                    lTree = null;
                }
            }
            catch (Exception)
            {
                     
            }
        }

        /// <summary>
        /// SavePackage runs off the UI thread; its exceptions come back through the await into the
        /// catch below.
        /// </summary>
        private async void SavePackageCommandExecute()
        {
            try
            {
                this.IsBusy = true;
                this.BusyContent = "Идет сохранение пакета...";

                await Task.Factory.StartNew(
                 () => 
                 {
                      SavePackage();
                 });

                IsBusy = false;
            }
            catch (Exception e)
            {
                IsBusy = false;
                MessageBox.Show(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive),
                    string.Format("Ошибка сохранения пакета \"{0}\" (Подробности в лог-файле)", Package != null ? Package.Name : ""),
                    "Ошибка!", MessageBoxButton.OK, MessageBoxImage.Error);
                Logger.Log.Error("Ошибка сохранения пакета : ", e);
            }
        }

        /// <summary>
        /// With shouldSave false the close operations still run, so this also serves for closing
        /// without saving. An exception leaves IsBusy set here and reaches the caller's catch,
        /// which clears it.
        /// </summary>
        private async Task SavePackageAsync(bool shouldSave)
        {
            this.IsBusy = true;
            this.BusyContent = "Идет сохранение пакета..";

            await Task.Factory.StartNew(
             () =>
             {
                 if (shouldSave)
                 {
                     SavePackage();
                 }
                 ClosePackageOperations();
             });

            IsBusy = false;
        }

        /// <summary>
        /// IsSetFilterForFactData marks the filter as running; the finally block clears it and
        /// IsBusy on every path, including after errors.
        /// </summary>
        public async void SetFilterFromFactDataAsync()
        {
            try
            {
                IsSetFilterForFactData = true;

                // A new token source is created for each run, so cancelling one run does not
                // affect the next.
                TokenSourceForSetFilterForFactData = new CancellationTokenSource();

                IsBusy = true;
                BusyContent = "Идет установка фильтра...";

                await Task.Factory.StartNew(
                 () => 
                 {
                     try
                     {
                         SetFilterFromFactData(TokenSourceForSetFilterForFactData.Token);
                     }
                     catch (Exception ex)
                     {
                         Logger.Log.Error("Ошибка установки фильтра : ", ex);
                         // Rethrowing passes the failure through the await to the outer catch,
                         // which shows the error box.
                         throw ex;
                     }
                 });   
            }
            catch (Exception e)
            {
                IsBusy = false;
                IsSetFilterForFactData = false;

                MessageBox.Show(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive),
                    "Ошибка установки фильтра  (Подробности в лог-файле)",
                    "Ошибка!", MessageBoxButton.OK, MessageBoxImage.Error);
                Logger.Log.Error("Ошибка установки фильтра : ", e);
            }
            finally
            {
                IsBusy = false;
                IsSetFilterForFactData = false;
            }
        }

        /// <summary>
        /// Compares periods on a background task that can be cancelled, and then reports either the
        /// failure, the abort or the number of differences found.
        /// </summary>
        private async void PeriodsComparisonAsync()
        {
            // At least one context period must have an XBRL file name; otherwise there is nothing
            // to compare against and the method stops.
            if (Package.ContextPeriods.FirstOrDefault(f => !string.IsNullOrEmpty(f.XbrlFileName)) == null)
            {
                MessageBox.Show(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive),
                    "Нет файла для сравнения с предыдущим периодом",
                    "Ошибка!", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var log = new LogFactsComparisonLog(Package.ContextPeriods.Count + 1);
            Exception internalException = null;
            string absentFiles = "";
            DataTable userLog = null;

            // Sets up the token source read below and the prompt shown when the user tries to
            // abort the comparison.
            AsyncOperationInit("Сравнение периодов", "Вы действительно хотите прервать выполнение сравнения периодов?");


            await Task.Factory.StartNew(
                () =>
                {
                    // Results come back through out parameters captured by the lambda, and they
                    // are read only after the await.
                    PerformPeriodsComparison(log, out userLog, out internalException, out absentFiles, CurentAsyncOperationCancellationTokenSource.Token);
                });

            // Returns whether the operation was aborted by the user.
            bool isAborted = AsyncOperationFinish();

            // The result table is assigned even after an error or an abort, so any partial table
            // is still shown in the log control.
            PeriodCompareLogControlVM.PeriodCompareTable = userLog;

            // An exception takes priority over an abort, and the summary is shown only when
            // neither happened.
            if (internalException != null)
                MessageBox.Show(this.MainWindow, internalException.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            else if (isAborted)
                // Операция прервана пользователем
                MessageBox.Show(this.MainWindow, "Операция прервана пользователем", "Сравнение периодов", MessageBoxButton.OK, MessageBoxImage.Information);
            else
            {
                // Periods that were not checked are appended under a heading only when there are
                // any; otherwise the suffix is empty.
                absentFiles = string.IsNullOrEmpty(absentFiles) ? "" :
                               "\r\n\r\nНе проверялись следующие периоды\r\n" + absentFiles;

                if (0 < log.Count)
                    MessageBox.Show(this.MainWindow,
                        "Сравнение закончено. Расхождений найдено: " + log.Count + "\r\n (см. \"Журнал сравнения предыдущих периодов\")" + absentFiles,
                        "Сравнение периодов", MessageBoxButton.OK, MessageBoxImage.Warning);
                else
                    MessageBox.Show(this.MainWindow, "Сравнение закончено. Ошибок не выявлено." + absentFiles,
                        "Сравнение периодов", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }
}
