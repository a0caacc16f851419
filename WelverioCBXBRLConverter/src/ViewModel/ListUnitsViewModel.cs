/*
 * Edits the package's list of measurement units. Bindings supply the two selections, UnitSelect in
 * the main list and UnitSelectInAdd in the add dialog, and the commands act on them.
 * ProgrammConfigObj finds the unit list through the main view model, which it obtains from the
 * service locator. Adding opens a modal dialog whose view model gets close-the-dialog delegates,
 * and on OK passes the chosen unit to UnitsGo. Deleting asks for confirmation, refuses a unit that
 * has values, removes empty instance facts that use it, passes the unit to UnitsGo and gives
 * unitless facts the default unit. Save and cancel run delegates set by the hosting window.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using CommonInfrastructure;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using CommonServiceLocator;
using Welverio.CB.XBRL_Converter.Log;
using Welverio.CB.XBRL_Converter.Xbrl_Handle;
using Welverio.CB.XBRL_Converter.Model;
using Welverio.CB.XBRL_Converter.View;
using Diwen.Xbrl;
using System.IO;

namespace Welverio.CB.XBRL_Converter.ViewModel
{
    public class ListUnitsViewModel : ViewModelBase, System.ComponentModel.IDataErrorInfo
    {
        #region Поля
        private Action _rejectAction;
        private Action _rejectActionAdd;
        private Action _successAction;
        private Action _successActionAdd;
        private RelayCommand _saveUnitsSelectCommand;
        private RelayCommand _addUnitCommand;
        private RelayCommand _delUnitComand;
        private RelayCommand _addUnit_Cancel_Command;
        private RelayCommand _addUnit_OK_Command;
        /// <summary>
        /// Cached unit list; filled from the package on the first read that finds a package.
        /// </summary>
        private listUnits _programmConfigObj;
        /// <summary>
        /// Unit picked in the add dialog; the dialog's OK command is enabled only while this is
        /// set.
        /// </summary>
        private Unit _unitSelectInAdd;
        /// <summary>
        /// Unit highlighted in the main list; it is the target of the delete command.
        /// </summary>
        private Unit _unitSelect;
        #endregion //Поля
        #region Команды
        /// <summary>
        /// Команда сохранения списка едениц измерения в порядке их отображения
        /// </summary>
        public ICommand SaveUnitsSelectCommand
        {
            // Each command below is created on first read and then reused.
            get { return _saveUnitsSelectCommand ?? (_saveUnitsSelectCommand = new RelayCommand(SaveUnitsSelectCommandExecute)); }
        }
        /// <summary>
        /// Команда удаления единицы измерения
        /// </summary>
        public ICommand DelUnitComand
        {
            get { return _delUnitComand ?? (_delUnitComand = new RelayCommand(DelUnitComandExecute)); }
        }
        /// <summary>
        /// Команда добавления новой единицы измерения
        /// </summary>
        public ICommand AddUnitCommand
        {
            get { return _addUnitCommand ?? (_addUnitCommand = new RelayCommand(AddUnitCommandExecute)); }
        }
        /// <summary>
        /// Команда отмены на форме добавления новой единицы измерения
        /// </summary>
        public ICommand AddUnit_Cancel_Command
        {
            get { return _addUnit_Cancel_Command ?? (_addUnit_Cancel_Command = new RelayCommand(AddUnit_Cancel_CommandExecute)); }
        }
        /// <summary>
        /// Отмена добавления при помощи команды на форме добавления новой единицы измерения
        /// </summary>
        private void AddUnit_Cancel_CommandExecute()
        {
            // AddUnitCommandExecute sets this delegate so that it closes the dialog with
            // DialogResult false.
            RejectActionAdd.Invoke();
        }
        /// <summary>
        /// Команда успешного окончания на форме добавления новой единицы измерения
        /// </summary>
        public ICommand AddUnit_OK_Command
        {
            // The second argument is CanExecute, so OK stays disabled until a unit is chosen in
            // the dialog.
            get { return _addUnit_OK_Command ?? (_addUnit_OK_Command = new RelayCommand(AddUnit_OK_CommandExecute, () => UnitSelectInAdd != null)); }
        }
        /// <summary>
        /// Успешное окончание при помощи команды на форме добавления новой единицы измерения
        /// </summary>
        private void AddUnit_OK_CommandExecute()
        {
            // This closes the dialog with DialogResult true, so ShowDialog in
            // AddUnitCommandExecute returns true and the unit is applied.
            SuccessActionAdd.Invoke();
        }
        /// <summary>
        /// Проверка используется ли единица измерения
        /// </summary>
        /// <param name="u"></param>
        /// <returns></returns>
        private bool ExistUnit(Unit u)
        {
            // If the located object is not the concrete MainViewModel, the unit is reported as
            // unused.
            var main = ServiceLocator.Current.GetInstance<IMainViewModel>() as MainViewModel;
            if (main == null)
            {
                return false;
            }

            // Builder facts are checked first. A unit counts as used only when a fact with the
            // same Measure string has a non-empty value, so facts with null or empty values do not
            // block deletion.
            if (main.Builder.Facts.Values.Where(f => f.Unit != null && f.Unit.Measure == u.Measure && f.Value != null && f.Value.Value != null && f.Value.Value.ToString() != "").Any())
            {
                return true;
            }

            // Instance facts are then checked with the same rule applied to the fact's value
            // string.
            if (main.Builder.Package.XBRLInstance.Facts.Where(f => f.Unit != null && f.Unit.Measure == u.Measure && f.Value != null && f.Value.ToString() != "").Any())
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Удаление единицы измерения
        /// </summary>
        private void DelUnitComandExecute()
        {
            // With nothing selected the command does nothing.
            if (UnitSelect == null)
            {
                return;
            }
            //запрос на удаление
            MessageBoxResult result = MessageBox.Show(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive),
                                                      String.Format("Вы действительно хотите удалить единицу измерения \"{0}\"?", UnitSelect.Id),
                                                      "Удаление единицы измерения",
                                                      MessageBoxButton.YesNoCancel,
                                                      MessageBoxImage.Exclamation);
            // Only an explicit Yes continues; No, Cancel or closing the box stops the deletion.
            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            // The measure is copied out first and used in the removal filter below.
            string UnitSelectStr = UnitSelect.Measure;

            var MainViewModel = ServiceLocator.Current.GetInstance<IMainViewModel>() as MainViewModel;
            //если таблица показана и единица используется - не даем удалить
            if (MainViewModel?.GridTreeView != null && ExistUnit(UnitSelect))
            {
                MessageBox.Show("Нельзя удалить единицу измерения, используемую в данных.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            //лежит в фактах экземпляра


            foreach (var factToRemove in MainViewModel.Package.XBRLInstance.Facts.Where((f) => { if (String.IsNullOrEmpty(f.Value)) return f.Unit?.Measure == (UnitSelectStr); else return false; }).ToList())
            {
                // The facts chosen are those with a null or empty value and this unit's measure.
                // ToList copies them, so removing from Facts does not disturb the loop, and each
                // fact is found again by index before removal.
                var index = MainViewModel.Package.XBRLInstance.Facts.IndexOf(factToRemove);
                //удаление факта из экземпляра
                MainViewModel.Package.XBRLInstance.Facts.RemoveAt(index);
                //занулить ссылки на удалённый факт в значениях
                foreach (var vc in MainViewModel.Builder.FactValueObjects.Where(vc => vc.Value.FactFromInstance == factToRemove).ToList())
                {
                    // Builder values that still pointed at the removed instance fact are detached,
                    // so none of them refers to a fact that is no longer in the instance.
                    vc.Value.FactFromInstance = null;
                }
            }
            // The selected unit is passed to UnitsGo with a first flag of false, the opposite of
            // the true used when adding.
            ProgrammConfigObj.UnitsGo(UnitSelect, false, false);

            //был удален fact, значит нужно привести в порядок едиинцы измерения
            for (int i = 0; i < MainViewModel.Builder.Facts.Count(); i++)
            {
                // Builder.Facts is walked by position with ElementAt; entries whose value is null
                // are skipped.
                if (MainViewModel.Builder.Facts.ElementAt(i).Value != null)
                {
                    FactValue f = MainViewModel.Builder.Facts.ElementAt(i).Value;
                    //если у fact единица измерения не указана, назначается единица измерения по умолчанию
                    if(f.Unit == null)
                    {
                        // The match is by Measure against the builder's DefaultUnit. If the
                        // package has no such unit, FirstOrDefault returns null and the fact stays
                        // unitless.
                        f.Unit = MainViewModel.Package.Units.Where(x => x.Measure == MainViewModel.Builder.DefaultUnit.Measure).FirstOrDefault();
                    }
                }
            }
            // The package is flagged as changed only after all the removals and reassignments are
            // done.
            MainViewModel.SetChangesInPackageWereMade(true);
        }


        //Загрузка списка валют
        private void LoadCurrency()
        {
            string TempCurrency;
            // The currency list is read from Config/currency.txt beside the assembly, one code per
            // line. Each line becomes a unit whose id is the line as read and whose measure is
            // "iso4217:" plus the line in upper case, so "usd" gives "iso4217:USD".
            using (var TempFile = new StreamReader(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Config", "currency.txt")))
            {
                while ((TempCurrency = TempFile.ReadLine()) != null)
                {
                    ProgrammConfigObj.ListUnitsAll.Add(new Unit(TempCurrency, String.Format("iso4217:{0}", TempCurrency.ToUpper())));
                }
            }


        }
        /// <summary>
        /// Добавление новой единицы измерения
        /// </summary>
        private void AddUnitCommandExecute()
        {
            try
            {
                // A 300 by 360 dialog is centred on the screen and hosts AddUnitInList, which is
                // built around this view model.
                WindowWithButtonHelp windowAddUnit = new WindowWithButtonHelp
                {
                    ShowInTaskbar = true,
                    Topmost = false,
                    WindowState = WindowState.Normal,
                    Width = 300,
                    Height = 360,
                    MinWidth = 300,
                    MinHeight = 360,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    Content = new View.AddUnitInList(this),
                    Title = "Добавление единицы измерения"
                };

                ((System.Windows.Controls.UserControl)windowAddUnit.Content).HorizontalAlignment = HorizontalAlignment.Stretch;
                ((System.Windows.Controls.UserControl)windowAddUnit.Content).VerticalAlignment = VerticalAlignment.Stretch;

                ((ListUnitsViewModel)((View.AddUnitInList)windowAddUnit.Content).DataContext).RejectActionAdd = () =>
                {
                    // These delegates are set on the view model taken from the dialog content's
                    // DataContext: cancel closes with false and OK with true.
                    windowAddUnit.DialogResult = false;
                    windowAddUnit.Close();
                };
                ((ListUnitsViewModel)((View.AddUnitInList)windowAddUnit.Content).DataContext).SuccessActionAdd = () =>
                {
                    windowAddUnit.DialogResult = true;
                    windowAddUnit.Close();
                };

                // The currently active window becomes the owner; if no window is active,
                // SingleOrDefault gives null and the dialog has no owner.
                windowAddUnit.Owner = Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive);
                windowAddUnit.HelpAction = () => MessageBox.Show("Форма предназначена для добавления новой единицы измерения к списку используемых в системе.\r\n" +
                                                                                                        "Для добавления следует выбрать единицу измерения из списка и нажать кнопку «Добавить».",
                                                                                                        "Информация", MessageBoxButton.OK, MessageBoxImage.Information);

                // ShowDialog blocks until the dialog closes. Only a true result passes the chosen
                // unit to UnitsGo and flags the package as changed.
                if (windowAddUnit.ShowDialog() == true)
                {
                    ProgrammConfigObj.UnitsGo(UnitSelectInAdd, true, false);
                    var main = ServiceLocator.Current.GetInstance<IMainViewModel>();
                    main.SetChangesInPackageWereMade(true);

                }
            }
            catch (Exception ex)
            {
                // Any exception from building the dialog, showing it or applying the unit ends
                // here: the user sees a generic message and the details are logged.
                MessageBox.Show("Ошибка при добавлении новой единицы измерения.",
                                "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
                Logger.Log.Error("Ошибка при добавлении новой единицы измерения.", ex);
            }

        }

        /// <summary>
        /// Откат последних изменений
        /// </summary>
        private void CancelPackageNameCommandExecute()
        {
            try
            {
                // An exception from the delegate, including a NullReferenceException when none was
                // assigned, is only logged.
                RejectAction.Invoke();
            }
            catch (Exception ex)
            {
                Logger.Log.Error("CancelPackageNameCommandExecute", ex);
            }
        }

        /// <summary>
        /// Применить все изменения
        /// </summary>
        private void SaveUnitsSelectCommandExecute()
        {
            // The hosting window decides what applying means; this command only runs the
            // SuccessAction delegate.
            SuccessAction.Invoke();
        }
        #endregion // Команды
        #region Свойства
        /// <summary>
        /// Действие при отмене
        /// </summary>
        public Action RejectAction
        {
            get { return _rejectAction; }
            set
            {
                _rejectAction = value;
                RaisePropertyChanged("RejectAction");
            }
        }
        /// <summary>
        /// Действие при отмене добавления новой единицы измерения
        /// </summary>
        public Action RejectActionAdd
        {
            get { return _rejectActionAdd; }
            set
            {
                _rejectActionAdd = value;
                RaisePropertyChanged("RejectActionAdd");
            }
        }
        /// <summary>
        /// Действие при успешной смене единиц измерения
        /// </summary>
        public Action SuccessAction
        {
            get { return _successAction; }
            set
            {
                _successAction = value;
                RaisePropertyChanged("SuccessAction");
            }
        }
        /// <summary>
        /// Успешное окончание сохранения новой единицы измерения
        /// </summary>
        public Action SuccessActionAdd
        {
            get { return _successActionAdd; }
            set
            {
                _successActionAdd = value;
                RaisePropertyChanged("SuccessActionAdd");
            }
        }

        #endregion //Свойства
        #region Интерфейсы
        /// <summary>
        /// The IDataErrorInfo indexer returns null for every property, so bound fields never show
        /// validation errors.
        /// </summary>
        public string this[string columnName]
        {
            get { return null; }
        }
        /// <summary>
        /// Error is also always null, so the object as a whole never reports an error.
        /// </summary>
        public string Error
        {
            get { return null; }
        }

        #endregion //Интерфейсы

        public listUnits ProgrammConfigObj
        {
            get
            {
                // The main view model is looked up on every read, even when a cached list is
                // returned.
                var main = ServiceLocator.Current.GetInstance<IMainViewModel>() as MainViewModel;
                if (_programmConfigObj == null)
                {
                    // When there is no package, LoadObj is called with the null package and its
                    // result is not cached. Each read then builds a new list until a package
                    // exists, and from then on the package's own ListUnits is cached.
                    if (main.Package == null)
                    {
                        return listUnits.LoadObj(main.Package);
                    }
                    else
                        return _programmConfigObj = main.Package.ListUnits;
                }
                else
                {
                    return _programmConfigObj;
                }

            }
            // The setter replaces the cache but raises no change notification, so bindings are not
            // refreshed by it.
            set
            {
                _programmConfigObj = value;
            }
        }
        public Unit UnitSelectInAdd
        {
            get { return _unitSelectInAdd; }
            set
            {
                _unitSelectInAdd = value;
                RaisePropertyChanged("UnitSelectInAdd");
            }
        }
        public Unit UnitSelect
        {
            get { return _unitSelect; }
            set
            {
                _unitSelect = value;
                RaisePropertyChanged("UnitSelect");
            }
        }
    }
}
