/*
 * Manages the lifecycle of a reporting package held in the shared Package property: reading a .pkg
 * file by XML deserialization, building the grid tree, closing and resetting state, and creating
 * or editing a package through a modal dialog that ends by reloading the file. SavePackage writes
 * the XBRL instance when the tree has changed and then serializes Package back next to the file it
 * came from. SetFilterFromFactData rebuilds the custom filter from the facts actually present,
 * working on a temporary copy so that a cancelled run leaves the current filter alone. Other
 * commands import report data, edit opened dimensions and link or unlink footnotes, and all of
 * them act on Package, Builder and GridTreeView. LoadPackageCommandExecute has to fill Package
 * before any of these read it, and ClosePackageOperations sets it back to null.
 */
using CommonInfrastructure;
using Diwen.Xbrl;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using log4net;
using Welverio.CB.XBRL_Converter.Helpers;
using Welverio.CB.XBRL_Converter.Log;
using Welverio.CB.XBRL_Converter.Model;
using Welverio.CB.XBRL_Converter.View;
using Welverio.CB.XBRL_Converter.Xbrl_Handle;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.XPath;
using TaxonomyReader;
using TaxonomyReaderApp;
using Telerik.Windows.Controls;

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
        /// <summary>
        /// Loads the file and, when IsPackageTaxonomyLoaded reports the package's taxonomy as
        /// available, builds the tree asynchronously and passes on the caller's earlier change
        /// flags and output file name. Otherwise it warns the user and closes the package, so
        /// nothing is left half-open.
        /// </summary>
        private void TryLoadPackage(string path, RadTreeListView lTree, string outXBRLFileName, Boolean changesInTreeWereMadeOld,Boolean changesInPackageWereMadeOld)
        {
            LoadPackageCommandExecute(path);
            if (IsPackageTaxonomyLoaded())
            {
                // SavePackage later writes the .pkg back into this directory, so it must be the
                // folder of the file that was just read.
                Package.PathForPackage = Path.GetDirectoryName(path);
                GetAsyncTreeViewElements(Package.XsdPointEntryName, changesInTreeWereMadeOld, changesInPackageWereMadeOld, lTree, outXBRLFileName);
                // The flag keeps the past-period columns from being added a second time when a
                // package is reopened in the same grid.
                if (!isPastPeriodsColumnsAdded&& Package!=null)
                {
                    //Добавление колонок за прошлые периоды
                    AddColumnsForAllPastPeriods(_radTreeListView);
                }
            }
            else
            {
                // The warning quotes Package.Version, so it is shown only when a package object
                // exists. A failed deserialization has already shown its own error message.
                if (Package != null)
                {
                    // SingleOrDefault gives null when no window is active, and the message box
                    // then opens without an owner.
                    System.Windows.MessageBox.Show(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive),
                                                    "Загружаемому пакету требуется таксономия версии " + Package.Version + "\r\n" +
                                                    "Загрузите требуемую версию таксономии", "Внимание!!!", MessageBoxButton.OK, MessageBoxImage.Hand);


                }

                // Resets all package state so that a package whose taxonomy is not loaded is not
                // kept partly open.
                ClosePackageOperations();
            }
        }

        /// <summary>
        /// Resets the package-related state of the view model and empties the grid. The whole body
        /// is wrapped in a try block, so a failure in any step is logged and callers carry on as if
        /// the close succeeded.
        /// </summary>
        public void ClosePackageOperations()
        {
            try
            {
                //Обнуление всех полей и закрытие всех открытых окон при закрытии пакета
                RemovePastPeriodsColumns();
                Package = null;
                GridTreeView = null;
                CloseFindInGridCommandExecute();
                CheckScroll();
                // Signals any running grid search to stop. The null-conditional covers the case
                // where no search was ever started.
                TokenSourceForSearch?.Cancel();

                // Invoke runs the block synchronously on the UI thread. The collections and the
                // grid it touches belong to the view, so this method can also be called from
                // another thread.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    ReportsForSearch?.Clear();
                    ReportForSearch = null;
                    // The grid's ItemsSource is set in code when a package opens, so the grid is
                    // emptied here as well.
                    if (_radTreeListView != null)
                        _radTreeListView.ItemsSource = null;
                }));
            }
            catch (Exception ex)
            {
                // The exception is only logged and not rethrown, so a partial reset does not break
                // the caller's flow.
                Logger.Log.Error(nameof(ClosePackageOperations), ex);
            }
        }

        /// <summary>
        /// ClosePackageCommandExecute_ returns an awaitable result, as CreatePackageCommandExecute
        /// shows. Here that result is neither awaited nor read, so this method returns without
        /// waiting for the close to finish.
        /// </summary>
        private void ClosePackageCommandExecute(bool messAboutClosePackage)
        {

            ClosePackageCommandExecute_(messAboutClosePackage);

        }

        //Создание нового пакета
        private void AddPackageExecute(RadTreeListView lTree, Boolean IsNew)
        {
            // Opens the create or edit dialog modally. When the dialog succeeds, it reloads the
            // package from its saved file and rebuilds the tree, so a new or edited package goes
            // through the same path as an opened one.
            try
            {


                // MinHeight and MaxHeight are both 550, so the user can resize only the width,
                // which has a floor of 780.
                WindowWithButtonHelp objw = new WindowWithButtonHelp
                {
                    ShowInTaskbar = true,
                    Topmost = false,
                    WindowState = WindowState.Normal,
                    Width = 780,
                    MinWidth = 780,
                    MinHeight = 550,
                    MaxHeight = 550,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    Content = new PackageControl(new PackageControlViewModel(IsNew)),
                    Title = IsNew ? "Создание пакета" : "Редактирование пакета",
                    SizeToContent = SizeToContent.Height
                };
                ((PackageControl)objw.Content).HorizontalAlignment = HorizontalAlignment.Stretch;
                ((PackageControl)objw.Content).VerticalAlignment = VerticalAlignment.Stretch;

                ((PackageControlViewModel)((PackageControl)objw.Content).DataContext).RejectAction = new System.Action(() => { objw.DialogResult = false; objw.Close(); });
                ((PackageControlViewModel)((PackageControl)objw.Content).DataContext).SuccessAction = new System.Action(() => { objw.DialogResult = true; objw.Close(); });

                // The help text describes creating or editing, depending on IsNew.
                objw.HelpAction = new System.Action(() =>
                {
                    System.Windows.MessageBox.Show(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive),
                        IsNew ? "Форма предназначена для создания нового пакета отчетности.\r\nДля создания пакета следует указать ОГРН организации - составителя отчетности, название и место сохранения пакета, выбрать версию и точку входа таксономии, указать год и интервал дат отчетности."
                        : "Форма предназначена для редактирования пакета отчетности.\r\nДля созданного ранее пакета могут быть изменены следующие параметры: ОГРН организации-составителя отчетности, название и место сохранения пакета, версия таксономии, год и интервал дат отчетности.\r\n",
                        "Подсказка", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                });

                // Making the active window the owner keeps the modal dialog above it.
                objw.Owner = Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive);
                // ShowDialog returns true only after SuccessAction has set DialogResult to true.
                // RejectAction, or closing the window, gives false or null, and the method then
                // does nothing more.
                if (objw.ShowDialog() == true)
                {

                    // The path is read first because ClosePackageOperations below sets Package to
                    // null.
                    string path = Package.PackageFullName;

                    // When editing, the old package is closed before the file is reloaded. When
                    // creating, NewPackageCommandExecute has already closed it.
                    if (!IsNew)
                    {
                        //Обнуление всех полей и закрытие всех открытых окон при закрытии пакета
                        ClosePackageOperations();
                    }

                    // Reloads from disk, so Package becomes the deserialized copy of what the
                    // dialog saved.
                    LoadPackageCommandExecute(path);
                    // Both change flags are false because the package has just been read from
                    // disk, and no output XBRL file name is passed.
                    GetAsyncTreeViewElements(Package.XsdPointEntryName, false, false, lTree, null);


                    // This step runs only for an edited package; when a new package is created it
                    // is skipped.
                    if (IsNew == false && !isPastPeriodsColumnsAdded && Package != null)
                    {
                        //Добавление колонок за прошлые периоды
                        AddColumnsForAllPastPeriods(_radTreeListView);
                    }

                }
            }
            catch (Exception ex)
            {
                // The error is both logged and shown to the user together with its stack trace.
                Logger.Log.Error("ошибка добавления нового пакета AddPackageExecute(RadTreeListView lTree, Boolean IsNew)", ex);
                System.Windows.MessageBox.Show("Причина :\r\n" + ex.Message + " " + ex.StackTrace, "Ошибка!",
                     MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// The param is the grid's RadTreeListView. If a package is open, it is closed first
        /// without an extra message, and the create dialog opens only when that close reports
        /// success. A null param does nothing, and any exception is caught here, which matters
        /// because the method is async void.
        /// </summary>
        private async void CreatePackageCommandExecute(object param)
        {
            try
            {
                bool recept = false;
                if (param != null)
                {

                    RadTreeListView lTree = (RadTreeListView)param;
                    if (Package != null)
                    {
                        // Awaited, so the dialog does not open until the user has finished with
                        // the close.
                        recept = await ClosePackageCommandExecute_(false);
                    }
                    else
                    {
                        // With no package open there is nothing to close, so creation goes ahead
                        // at once.
                        recept = true;
                    }
                    if (recept)
                    {
                        AddPackageExecute(lTree, true);
                    }

                }
            }
            catch (Exception)
            {

            }


        }

        //Редактирование параметров существующего пакета
        private void EditPackageCommandExecute(object param)
        {

            // Opens the same dialog as creation but in edit mode. It only does so when a package
            // is open and the grid has been passed in as param.
            try
            {
                if (param != null)
                {
                    RadTreeListView lTree = (RadTreeListView)param;
                    if (Package != null)
                    {
                        AddPackageExecute(lTree, false);
                    }
                }
            }
            catch (Exception)
            {

            }

        }

        /// <summary>
        /// Rebuilds Builder.CustomFilter from the facts in the loaded instance. The current filter
        /// is copied into CustomTmpFilter, each taxonomy's definitions update that copy and its
        /// temporary file, and only a run that finishes without cancellation copies the result
        /// back. The temporary dictionary and file are cleared on both paths.
        /// </summary>
        private void SetFilterFromFactData(CancellationToken token)
        {
            // Clearing first keeps entries from an earlier run out of the new copy.
            Builder.CustomTmpFilter.Clear();

            foreach (var item in Builder.CustomFilter)
            {
                // The copy starts from the current filter, so definitions that this run does not
                // touch keep their existing entries.
                Builder.CustomTmpFilter.Add(item.Key, item.Value);
            }

            foreach (XsdBO taxonomy in Builder.TaxonomyAndAllImportsWithDefinitionsOnly)
            {
                // Cancellation is checked before each taxonomy. Once it is requested, no further
                // taxonomy is processed and the filter is not replaced.
                if (token.IsCancellationRequested)
                {
                    break;
                }
                SetFilterByDefinitions(taxonomy, token);
            }

            // The result is committed only when the whole run finished. A cancelled run leaves
            // CustomFilter and its file exactly as they were.
            if (!token.IsCancellationRequested)
            {
                Builder.CustomFilter.Clear();

                foreach (var item in Builder.CustomTmpFilter)
                {
                    Builder.CustomFilter.Add(item.Key, item.Value);
                }

                // Change custom filter json file to custom_tmp filter json file.
                FilterHelper.ReplaceCustomFilterByTmpFile(Package.Version);

                // CollapseAllNodes marks every filled node as unfilled, so the grid does not keep
                // nodes built under the old filter.
                CollapseAllNodes();
            }

            // This cleanup runs whether or not the run was cancelled.
            Builder.CustomTmpFilter.Clear();
            // Delete custom_tmp filter json file.
            FilterHelper.RemoveTmpCustomFilter(Package.Version);
        }
        /// <summary>
        /// For each definition link role, takes its hypercube and works out a path for it: the
        /// hypercube item of the linked presentation if there is one, otherwise the hypercube's own
        /// href. A filter is built and stored in the temporary filter only when that path is
        /// non-empty and the instance has a fact for the hypercube's primary element tree. Each
        /// role runs in its own try block, so one failure is logged and the loop moves on, while
        /// cancellation returns from the whole method.
        /// </summary>
        private void SetFilterByDefinitions(XsdBO taxonomy, CancellationToken token)

        {
            if (taxonomy.DefLink != null && taxonomy.DefLink.Count > 0)
            {
                foreach (DefinitonLinkbaseBO item in taxonomy.DefLink)
                {
                    foreach (DefinitionLinkBO defLinkRole in item.DefintionLinks)
                    {
                        try
                        {
                            if (token.IsCancellationRequested)
                            {
                                return;
                            }
                            // Roles that have no hypercube are skipped.
                            HyperCubeBO hypercube = TreeViewTaxonomyBuilder.GetHyperCubeAll(defLinkRole);

                            if (hypercube == null)
                            {
                                continue;
                            }

                            // The filter key is this path followed directly by the role URI, with
                            // no separator between them.
                            string presPath = "";
                            PresentationLinkBO preslink = null;
                            bool containsPres = TreeViewTaxonomyBuilder.CheckIfDefinitionHasPresentation(taxonomy, defLinkRole, ref preslink);

                            if (containsPres)
                            {
                                // The null-conditional gives null when the presentation has no
                                // hypercube item, and the IsNullOrEmpty check below then skips the
                                // role.
                                presPath = Builder.GetHyperCubeItemOfPresentation(preslink.Presentations)?.Href;
                            }
                            else
                            {
                                presPath = hypercube.Hypercube_Href;
                            }

                            if (!String.IsNullOrEmpty(presPath))
                            {
                                // The single primary element is wrapped in a list so that the
                                // recursive check can test it and all of its descendants.
                                if (CheckIfFactsOfInstanceContainOneOrMoreFactWithMetricFromArrayOfHycElements(new List<HycElement>() { hypercube.HycPrimElement }))
                                {
                                    // The hypercube is prepared with the same token before the
                                    // filter is built from it.
                                    Builder.PrepareHyperCubeForFiltering(token, hypercube, defLinkRole, null);

                                    // Checked again after each long step, so a cancel takes effect
                                    // between steps rather than only at the next role.
                                    if (token.IsCancellationRequested)
                                    {
                                        return;
                                    }

                                    // Builds the filter from the definition, keyed by presPath
                                    // plus the role as described above.
                                    var hypCubeFilter = HyperCubeFilter.BuildByDefinition(hypercube, Builder, presPath + defLinkRole.ExtendedLinkRole, token, defLinkRole.ExtendedLinkRole);

                                    if (token.IsCancellationRequested)
                                    {
                                        return;
                                    }

                                    // The filter is first set from the instance data and then
                                    // written to the temporary filter, which SetFilterFromFactData
                                    // later promotes or discards.
                                    hypCubeFilter.SetFilterByData();
                                    hypCubeFilter.SaveTmpCustomFilter();
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Log.Error(nameof(SetFilterByDefinitions), ex);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Depth-first search that returns true as soon as one element, or any of its descendants,
        /// has a fact in the instance. A fact matches when its Metric namespace equals the target
        /// namespace of the element's schema and its ElementName equals the element's name. A null
        /// list gives false. For example, a parent with no facts whose grandchild has one returns
        /// true through two levels of recursion.
        /// </summary>
        private bool CheckIfFactsOfInstanceContainOneOrMoreFactWithMetricFromArrayOfHycElements(List<HycElement> hycElements)
        {
            if (hycElements != null)
            {
                foreach (var hycEl in hycElements)
                {
                    // This runs before the match below, which reads XSD_OfElement and Element.
                    Builder.SetElementToTaxonomyObject(hycEl);

                    // If XSD_OfElement or Element is null, the null-conditional compares against
                    // null instead of throwing.
                    if (Package.XBRLInstance.Facts.FirstOrDefault(f => f.Metric.Namespace == hycEl.XSD_OfElement?.TargetNamespace && f.ElementName == hycEl.Element?.Name) != null)
                    {
                        return true;
                    }
                    if (CheckIfFactsOfInstanceContainOneOrMoreFactWithMetricFromArrayOfHycElements(hycEl.Children))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        //Настройка открытых осей
        private void EditOpenedDimensionsCommandExecute()
        {
            try
            {
                // The same view model instance is passed to the control and is read again after
                // the dialog closes.
                var viewModel = new OpenedDimensionsViewModel(null);

                WindowWithButtonHelp objw = new WindowWithButtonHelp()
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
                    Content = new OpenedDimensionsControl(viewModel),
                    Title = "Настройка открытых осей",
                    SizeToContent = SizeToContent.Manual
                };
                ((OpenedDimensionsControl)objw.Content).HorizontalAlignment = HorizontalAlignment.Stretch;
                ((OpenedDimensionsControl)objw.Content).VerticalAlignment = VerticalAlignment.Stretch;
                // The help button shows a short instruction for the opened-dimensions form.
                objw.HelpAction = new System.Action(() =>
                {
                    System.Windows.MessageBox.Show(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive),
                        "Форма предназначена для настройки открытых осей точки входа.\r\nДобавьте, удалите или измените домены открытых осей и нажните кнопку «Сохранить».",
                        "Подсказка", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                });

                viewModel.RejectAction = new System.Action(() => { objw.DialogResult = false; objw.Close(); });
                viewModel.SuccessAction = new System.Action(() => { objw.DialogResult = true; objw.Close(); });

                objw.Owner = Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive);
                if (objw.ShowDialog() == true)
                {
                    //Изменеие базиса для подсчета таксономии и id элементов
                    var deletedTypedMembers = viewModel.GetDeletedTypedMembers();
                    var changedTypedMembers = viewModel.GetChangedTypedMembers();

                    // Both lists are read from the view model before UpdateDimensions runs, and
                    // they are applied together with the package's OpenedDimensions.
                    Builder.ModifyTypedDomainsInDefinition(deletedTypedMembers, changedTypedMembers, Package.OpenedDimensions);
                    viewModel.UpdateDimensions();

                    // Facts and value objects are cleared only when a typed member was actually
                    // deleted or changed. Null and empty lists both count as no change.
                    if ((deletedTypedMembers != null && deletedTypedMembers.Count > 0) || (changedTypedMembers != null && changedTypedMembers.Count > 0))
                    {
                        CollapseAllNodes();
                        Builder.Facts.Clear();
                        Builder.FactValueObjects.Clear();
                    }

                    // Setting both flags makes SavePackage write the instance as well as the .pkg
                    // file.
                    if (viewModel.ChangesWereMade)
                    {
                        Package.ChangesInPackageWereMade = true;
                        Package.ChangesInTreeWereMade = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // The user sees a short message, and the details go to the log.
                System.Windows.MessageBox.Show(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive),
                    "Ошибка при редактировании открытых осей (Подробности в лог-файле)", "Ошибка!", MessageBoxButton.OK, MessageBoxImage.Hand);
                Logger.Log.Error("Ошибка сохранения пакета : ", ex);
            }
        }

        /// <summary>
        /// Metho for external use. !!!
        /// Don't use without Execute.OnUIThread - crash bug exists!!!
        /// </summary>
        public void SavePackage()
        {
            // Saves under the regular file name rather than the _Temp one.
            SavePackage(false);
        }
        /// <summary>
        /// Expects an open package, since Package is dereferenced below even when the instance step
        /// is skipped. The XBRL instance is written only when the tree, the builder and the
        /// tree-change flag are all present, and the returned file name is stored on Package before
        /// it is serialized.
        /// </summary>
        public void SavePackage(Boolean saveInTemp)
        {

            // Save instance
            if (GridTreeView != null && Builder != null && Package.ChangesInTreeWereMade)
            {
                var instanceCreator = new InstanceCreator(GridTreeView, Builder.Facts, Builder.FactValueObjects, Builder.Taxonomy, Builder);
                // The new output file name is stored before serialization, so the saved .pkg
                // refers to it.
                Package.OutXBRLFileName = instanceCreator.SaveInstance(Package, saveInTemp);
            }
            FileOperations.CopyDeleteFileNatural();

            //Serialize package
            XmlSerializer formatter = new XmlSerializer(typeof(PackageModel));

            // The file is PathForPackage, a backslash, Name, an optional _Temp, then .pkg. For
            // example, Name "Report" with saveInTemp true gives Report_Temp.pkg. FileMode.Create
            // overwrites an existing file.
            using (FileStream fs = new FileStream(Package.PathForPackage + "\\" + Package.Name + (saveInTemp ? "_Temp" : "") + ".pkg", FileMode.Create, FileAccess.Write))
            {
                formatter.Serialize(fs, Package);
            }

            // Both flags are reset only after serialization succeeds; if it throws, they stay set.
            Package.ChangesInTreeWereMade = false;
            Package.ChangesInPackageWereMade = false;
        }

        //Открытие пакета
        private void LoadPackageCommandExecute(string path)
        {
            // Deserializes the .pkg file into Package. On any failure it shows a message and logs
            // the error, and Package keeps the value it had before the call.
            XmlSerializer formatter = new XmlSerializer(typeof(PackageModel));

            try
            {
                using (StreamReader sr = new StreamReader(path))// - меняем OpenFile(path) на более конкретное для устранения 'system.unauthorized.exception' ошибки при сериализации.
                {
                    using (XmlReader xReader = XmlReader.Create(sr))
                    {
                        Package = (PackageModel)formatter.Deserialize(xReader);
                        // Assigning the property to itself makes its setter run with the
                        // deserialized value.
                        Package.IsAdditionalPeriodNeeded = Package.IsAdditionalPeriodNeeded;
                        // Removes from ListUnitsAll the first unit with the same Id as each
                        // selected unit, so a unit ends up in only one of the two lists. For
                        // example, selected {u1} with all {u1, u2} leaves all as {u2}.
                        foreach (Unit item in Package.ListUnits.ListUnitsSelect)
                        {
                            Unit ubt = Package.ListUnits.ListUnitsAll.FirstOrDefault(f => f.Id == item.Id);
                            if (ubt != null)
                            {
                                Package.ListUnits.ListUnitsAll.Remove(ubt);
                            }
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                var textMess = "Не удалось загрузить пакет.";
                System.Windows.MessageBox.Show(textMess, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
                Logger.Log.Error(textMess, ex);
            }
        }

        /// <summary>
        /// Opens the dialog for importing CSV or XBRL report data. The log and value collections
        /// are handed to the dialog's view model, so whatever it loads shows up in this view
        /// model's lists. After a successful import, the grid is collapsed and the log pane is
        /// pinned and focused.
        /// </summary>
        private void LoadReportDataCommandExecute(object param)
        {
            try
            {
                if (param != null)
                {
                    RadTreeListView lTree = (RadTreeListView)param;

                    // Collections are cleared rather than replaced when they already exist, and
                    // the same instances are then given to the dialog below.
                    if (LstLogLoadCsv == null)
                    {
                        LstLogLoadCsv = new ObservableCollection<LogLoadCsv>();
                    }
                    else
                    {
                        LstLogLoadCsv.Clear();
                    }

                    if (LstValueCsv == null)
                    {
                        LstValueCsv = new ObservableCollection<CsvValuesSource>();
                    }
                    else
                    {
                        LstValueCsv.Clear();
                    }

                    WindowWithButtonHelp objw = new WindowWithButtonHelp
                    {
                        ShowInTaskbar = true,
                        Topmost = false,
                        WindowState = WindowState.Normal,
                        Height = 305,
                        Width = 480,
                        MinWidth = 420,
                        MinHeight = 305,
                        MaxHeight = 305,
                        WindowStartupLocation = WindowStartupLocation.CenterScreen,
                        Content = new AddReportDataWindow(new AddReportDataWindowViewModel() { LstLogLoadCsv = LstLogLoadCsv, LstValueCsv = LstValueCsv }),
                        Title = "Добавление файла отчетности"
                    };
                    ((AddReportDataWindowViewModel)((AddReportDataWindow)objw.Content).DataContext).Win = objw;
                    ((AddReportDataWindow)objw.Content).HorizontalAlignment = HorizontalAlignment.Stretch;
                    ((AddReportDataWindow)objw.Content).VerticalAlignment = VerticalAlignment.Stretch;
                    ((AddReportDataWindowViewModel)((AddReportDataWindow)objw.Content).DataContext).RejectAction = new System.Action(() => { objw.DialogResult = false; objw.Close(); });
                    ((AddReportDataWindowViewModel)((AddReportDataWindow)objw.Content).DataContext).SuccessAction = new System.Action(() =>
                    {
                        // The window stays open when Ow_Closing has set IsNotClose during a load.
                        objw.DialogResult = true;
                        if (!objw.IsNotClose)
                        {
                            objw.Close();
                        }
                        // The footnote link is created when the package does not have one yet, so
                        // ListFootNotes never points to a missing link.
                        if (Package.FootNoteLink == null)
                        {
                            Package.FootNoteLink = new FootNoteLink();
                            Package.FootNoteLink.Create();
                        }

                        ListFootNotes = Package.FootNoteLink.FootNotes;

                    });
                    objw.HelpAction = new System.Action(() =>
                    {
                        System.Windows.MessageBox.Show(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive),
                            "Форма предназначена для добавления файлов отчетности в форматах CSV и XBRL." + Environment.NewLine + "Для добавления отчетности в формате CSV необходимо:" + Environment.NewLine +
                            "1.Выбрать положение переключателя CSV." + Environment.NewLine + "2.Указать путь к файлам формата CSV, содержащим значения, контексты, юниты и комментарий." + Environment.NewLine +
                            "3.При необходимости установить флаг «Заменить значение, если оно уже было введено»." + Environment.NewLine + "4.Нажать кнопку «Подтвердить»." + Environment.NewLine +
                            Environment.NewLine + "Для добавления отчетности в формате XBRL необходимо:" + Environment.NewLine + "1.Выбрать положение переключателя XBRL." + Environment.NewLine +
                            "2.Указать путь к файлу формата XBRL, содержащему данные отчетности." + Environment.NewLine + "3.При необходимости установить флаг «Заменить значение, если оно уже было введено»." + Environment.NewLine +
                            "4.Нажать кнопку «Подтвердить»." + Environment.NewLine,
                            "Подсказка", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    });
                    // Lets a close request be refused while a load is still running.
                    objw.Closing += Ow_Closing;

                    objw.Owner = Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive);

                    if (objw.ShowDialog() == true)
                    {

                        // Marks every filled node as unfilled, so the grid does not keep nodes
                        // built before the import.
                        CollapseAllNodes();

                        IsPinnedLog = true;
                        IsSelectedLog = true;

                        // The log pane is pinned, selected and given focus, so the import log is
                        // visible.
                        _radPaneLog.Focus();
                    }

                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive), "Ошибка при добавлении файла отчетности.", "Ошибка!", MessageBoxButton.OK, MessageBoxImage.Hand);
                Logger.Log.Error("Ошибка при добавлении файла отчетности.", ex);
            }
        }

        /// <summary>
        /// Remembers the topmost parent of the current item as the focus target. Every filled node
        /// in GridTreeView is marked unfilled, and expanded ones are collapsed and passed to
        /// ExpandItemIntoView with the current item. When GridTreeView is null, only the focus
        /// target is set.
        /// </summary>
        public void CollapseAllNodes()
        {
            var upper = TreeViewTaxonomyBuilder.GetUpperParent(CurrentTreeViewItem);
            this.FocusedElementAfterCollapse = upper;

            if (this.GridTreeView == null)
            {
                return;
            }

            foreach (TreeViewItem item in this.GridTreeView)
            {
                // Only filled nodes are touched; unfilled nodes keep their expanded state.
                if (item.IsNodeFilled)
                {
                    item.IsNodeFilled = false;

                    if (item.IsExpanded)
                    {
                        item.IsExpanded = false;
                        _radTreeListView.ExpandItemIntoView(item, CurrentTreeViewItem);
                    }
                }
            }
            // The focus target is assigned again after the loop, with the same value that was
            // taken before it.
            this.FocusedElementAfterCollapse = upper;
        }

        /// <summary>
        /// When no load is running, nothing is done and the window closes. While a load is running,
        /// closing is always cancelled and IsNotClose stops SuccessAction from closing the window.
        /// If the user confirms, the load token is cancelled and the parser is told the reason was
        /// a user cancel.
        /// </summary>
        private void Ow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            AddReportDataWindowViewModel viewModel = (AddReportDataWindowViewModel)((AddReportDataWindow)((Window)sender).Content).DataContext;
            if (viewModel.IsLoadCsvXbrl)
            {
                ((WindowWithButtonHelp)sender).IsNotClose = true;
                if (System.Windows.MessageBox.Show(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive), "Вы уверены ,что хотите прервать загрузку?",
                    "Загрузка", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    if (viewModel.TokenSourceForLoadCsvXbrl != null)
                    {
                        // отменяем токен, загрузка прервется
                        viewModel.TokenSourceForLoadCsvXbrl.Cancel();
                        // устанавливаем причину отмены в TypeError. Это нужно для отработки методов отмены загрузки.
                        if (viewModel.parseCsv != null)
                        {
                            // Sets the reason only when a CSV parser exists.
                            viewModel.parseCsv.TypeError = TypeErrorLoad.CancelUser;
                        }
                    }
                    // The window stays open even after a confirmed cancel.
                    e.Cancel = true;
                }
                else
                {
                    // If the user declines, the load simply continues.
                    e.Cancel = true;
                }
            }
        }

        /// <summary>
        /// Removes the link between the selected footnote and the current value. It finds the arcs
        /// whose footnote label and locator label both match and removes only the first one. The
        /// tree is marked as changed only when an arc was actually removed.
        /// </summary>
        private void FootNote_UnLinkCommandExecute()
        {
            if (СurrentValueClass != null && AddFootNote_SelectedItem != null && Package != null && Package.FootNoteLink != null)
            {
                СurrentValueClass.ToolTipText = "";
                СurrentValueClass.IsVisibility_ToolTipText = Visibility.Visible;
                IEnumerable<FootNoteArc> query = Package.FootNoteLink.FootNoteArcs.Where(f => f.Footnote_label == AddFootNote_SelectedItem.Label && f.Loc_label == СurrentValueClass.LocObj.Label);
                // When no arc matches, nothing is removed and the change flag is left as it was.
                if (query.Count() > 0)
                {
                    Package.FootNoteLink.FootNoteArcs.Remove(query.First());
                    СurrentValueClass.ToolTipText = "";
                    СurrentValueClass.IsVisibility_ToolTipText = Visibility.Visible;
                    Package.ChangesInTreeWereMade = true;
                }
            }
        }

        /// <summary>
        /// Links the selected footnote to the current value. If the value has no locator, one is
        /// created with GUID-based id and label and added to the package's locators. Then a new arc
        /// from the locator label to the footnote label is added. Linking the same pair twice adds
        /// a second arc, and each unlink call removes one.
        /// </summary>
        private void FootNote_LinkCommandExecute()
        {
            if (СurrentValueClass != null && AddFootNote_SelectedItem != null)
            {
                if (СurrentValueClass.LocObj == null)
                {
                    СurrentValueClass.LocObj = new Loc
                    {
                        FootNoteLink = Package.FootNoteLink,
                        Id = "id_footnote_elem_" + Guid.NewGuid(),
                        Label = "label_" + Guid.NewGuid()
                    };
                    Package.FootNoteLink.Locators.Add(СurrentValueClass.LocObj);
                }
                // LocatorId is copied from the locator, whether it was just created or already
                // existed.
                СurrentValueClass.LocatorId = СurrentValueClass.LocObj.Id;
                var arc = new FootNoteArc
                {
                    FootNoteLink = Package.FootNoteLink,
                    Loc_label = СurrentValueClass.LocObj.Label,
                    Footnote_label = AddFootNote_SelectedItem.Label
                };
                Package.FootNoteLink.FootNoteArcs.Add(arc);

                СurrentValueClass.ToolTipText = "";
                СurrentValueClass.IsVisibility_ToolTipText = Visibility.Visible;
                // Setting this flag makes the next SavePackage write the instance again.
                Package.ChangesInTreeWereMade = true;
            }
        }
    }
}
