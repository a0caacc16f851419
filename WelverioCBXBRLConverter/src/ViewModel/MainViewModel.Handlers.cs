/*
 * Handles unit fixes and tree search for the main view model. TryAddUnitAuto adds a shares, pure
 * or RUB unit from Builder to the package's selected units when it is missing, and
 * SetRubUnitForNull gives unit-less facts one of those same three units according to their element
 * type. The search commands all go through RunSearch, which runs one search at a time on a
 * background task. RunSearch creates a fresh TokenSourceForSearch whose token the search methods
 * check for cancellation. Report searches scan GridTreeView, and indicator searches walk down and
 * then up inside ReportForSearch.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using CommonInfrastructure;
using Welverio.CB.XBRL_Converter.Model;
using Welverio.CB.XBRL_Converter.Log;
using Welverio.CB.XBRL_Converter.Xbrl_Handle;
using Diwen.Xbrl;
using TaxonomyReader;
using TaxonomyReaderApp;

namespace Welverio.CB.XBRL_Converter.ViewModel
{
    public sealed partial class MainViewModel : ViewModelBase, IMainViewModel
    {
        /// <summary>
        /// Returns the Builder unit that was added, or null when unitRef is not one of the three
        /// measures handled, when the list or unit is missing, or when a selected unit already has
        /// that measure. For example, "xbrli:pure" with pure already selected returns null and
        /// changes nothing.
        /// </summary>
        public object TryAddUnitAuto(string unitRef)
        {
            if (unitRef == "xbrli:shares")
            {
                if (Package?.ListUnits?.ListUnitsSelect != null 
                    && Builder?.SharesUnit != null 
                    && Package.ListUnits.ListUnitsSelect.Any(u => u.Measure == "xbrli:shares") == false)
                {
                    Package.ListUnits.UnitsGo(Builder.SharesUnit, true, false);

                    return Builder.SharesUnit;
                }
            }
            else if (unitRef == "xbrli:pure")
            {
                if (Package?.ListUnits?.ListUnitsSelect != null 
                    && Builder?.PureUnit != null 
                    && Package.ListUnits.ListUnitsSelect.Any(u => u.Measure == "xbrli:pure") == false)
                {
                    Package.ListUnits.UnitsGo(Builder.PureUnit, true, false);

                    return Builder.PureUnit;
                }
            }
            else if (unitRef == "iso4217:RUB")
            {
                if (Package?.ListUnits?.ListUnitsSelect != null 
                    && Builder?.DefaultUnit != null 
                    && Package.ListUnits.ListUnitsSelect.Any(u => u.Measure == "iso4217:RUB") == false)
                {
                    Package.ListUnits.UnitsGo(Builder.DefaultUnit, true, false);
                    // Only this branch marks the package as changed; the shares and pure branches
                    // leave the flag as it was.
                    SetChangesInPackageWereMade(true);

                    return Builder.DefaultUnit;
                }
            }

            return null;
        }

        /// <summary>
        /// Only facts whose Unit is null are touched, and units already set are kept.
        /// </summary>
        public void SetRubUnitForNull()
        {
            if (Builder != null && Builder.Facts != null)
            {
                foreach (var item in Builder.Facts)
                {
                    if (item.Value != null && item.Value.Unit == null)
                    {
                        Unit unit = null;
                        // Non-numeric and DecimalItemType elements get the pure unit, while
                        // decimal, monetary and integer elements get DefaultUnit, the one
                        // TryAddUnitAuto adds for "iso4217:RUB". Any ElType not listed leaves unit
                        // null, so the assignment below writes null back and the fact stays
                        // without a unit.
                        switch (item.Value.ElType)
                        {
                            case XsdType.Undefined:
                            case XsdType.Boolean:
                            case XsdType.Date:
                            case XsdType.StringTbl:
                            case XsdType.DecimalItemType:
                                unit = Builder.PureUnit;
                                break;
                            case XsdType.Decimal:
                            case XsdType.MonetaryItemType:
                            case XsdType.IntegerItemType:
                                unit = Builder.DefaultUnit;
                                break;
                            case XsdType.Double:
                            case XsdType.SharesItemType:
                                unit = Builder.SharesUnit;
                                break;
                        }
                        item.Value.Unit = unit;
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing when no package is loaded.
        /// </summary>
        public void SetChangesInPackageWereMade(bool isChange)
        {
            if (Package != null)
            {
                Package.ChangesInPackageWereMade = isChange;
            }
        }

        /// <summary>
        /// Процесс расчета значений для пройденныч уже периодов 
        /// </summary>
        public void AddPastPeriodHandler(ContextPeriod period)
        {
            // The builder's facts for the period are created first, and only then is the matching
            // column added to the tree list view.
            Builder.AddFactsForPastPeriod(period);
            AddColumnForPastPeriod(_radTreeListView, period);
        }

        /// <summary>
        /// Метод поиска
        /// </summary>
        private void SearchHandler()
        {
            bool ok;
            // In report mode, the search looks among the top-level grid items next to the current
            // one. If nothing is found, it falls through to the "search finished" message.
            if (IsReportSelected)
            {
                ok = SearchAmongParentChildren(GridTreeView, CurrentTreeViewItem, true, TokenSourceForSearch.Token);
                if (ok) return;
            }
            else
            {
                if (ReportForSearch == null)
                {
                    TextMsgInfo_ForFind = "Не выбран отчет для поиска";
                    return;
                }
                // The branch must be fully loaded before its children can be searched. If the
                // check fails, the flag stays set, so the next search tries the load again.
                if (FirstSearchInThisReport)
                {
                    if (!CheckIfBranchFullyLoaded(ReportForSearch, TokenSourceForSearch.Token)) return;
                    FirstSearchInThisReport = false;
                }
                // If the current item lies in another report, the search restarts from the root of
                // the chosen report.
                if (ReportForSearch != XbrlCommon.GetPrimaryItem(CurrentTreeViewItem))
                {
                    CurrentTreeViewItem = ReportForSearch;
                }
                // Descendants of the current item are searched first.
                ok = SearchAmongTreeViewItems(CurrentTreeViewItem.Children, 0, false, TokenSourceForSearch.Token);
                if (ok) return;
                TreeViewItem item = CurrentTreeViewItem;
                ObservableCollection<TreeViewItem> items = null;
                // Поиск Вверх, только у элементов 1-2 уровня
                if (item.Parent != null)
                {
                    items = item.Parent.Children;
                    while (true)
                    {
                        // Cancellation is checked before each level, so a cancelled search returns
                        // without the "finished" message.
                        if (TokenSourceForSearch.Token.IsCancellationRequested) return;
                        ok = SearchAmongParentChildren(items, item, false, TokenSourceForSearch.Token);
                        if (ok)
                        {
                            return;
                        }
                        item = item.Parent;
                        if (item == null || item.Parent == null) break;
                        items = item.Parent.Children;
                    }
                }
            }
            // This is reached only when nothing matched.
            TextMsgInfo_ForFind = "Поиск завершен";
        }

        private void SearchInGridHandler()
        {
            // Starts at index 0 of the whole grid and sets a message only on failure. In indicator
            // mode this does nothing.
            if (IsReportSelected && !SearchAmongTreeViewItems(GridTreeView, 0, true, TokenSourceForSearch.Token))
            {
                TextMsgInfo_ForFind = "Не найдено ни одного элемента!";
            }
        }

        /// <summary>
        /// Поиск с начала: отчет ищется по всему дереву, показатель - в выбранном отчете
        /// </summary>
        private void FindInGridCommandExecute()
        {
            // A report search lists every report found; MoveCommand takes the one picked there.
            if (IsReportSelected && GridTreeView != null && !string.IsNullOrEmpty(TextFindInTree))
                ReportsForSearch = new ObservableCollection<TreeViewItem>(GridTreeView.Where(r => r.Name.ToUpper().Contains(TextFindInTree.ToUpper())));
            // A report search starts from the top of the grid, while an indicator search reuses
            // the same handler as "find next".
            RunSearch(IsReportSelected ? (Action)SearchInGridHandler : SearchHandler);
        }

        /// <summary>
        /// Поиск следующего после текущего элемента
        /// </summary>
        public void FindNextInGridCommandExecute()
        {
            RunSearch(SearchHandler);
        }

        /// <summary>
        /// Runs one search in the background under a new TokenSourceForSearch, which Esc cancels
        /// while IsSearchGoing is set. A search asked for while another one runs is dropped.
        /// </summary>
        private async void RunSearch(Action search)
        {
            if (IsSearchGoing)
            {
                return;
            }
            IsSearchGoing = true;
            // A new source is created for each run, so a cancel only affects the current search.
            TokenSourceForSearch = new CancellationTokenSource();
            try
            {
                // The search runs on a thread-pool task. Its exceptions surface at the await and
                // are logged here, not passed on, and callers cannot await this async void method.
                await Task.Factory.StartNew(search);
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Ошибка поиска", ex);
            }
            finally
            {
                // The flag is cleared even after an error; otherwise every later search request
                // would be dropped.
                IsSearchGoing = false;
            }
        }

        private void SetFilterForFactDataHandler()
        {
            try
            {
                SetFilterFromFactData(TokenSourceForSetFilterForFactData.Token);
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Ошибка установки фильтра : ", ex);
                // The error is logged and then rethrown, so the caller still sees the failure.
                throw ex;
            }
        }

        #region Передача данных в Backswcv
        private void UploadToBackswcv()
        {
            // Uploading consists only of saving the package.
            this.SavePackage();
        }
        #endregion
    }
}
