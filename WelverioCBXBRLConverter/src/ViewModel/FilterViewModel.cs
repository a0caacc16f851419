/*
 * Backs the dialog where the user sets a hypercube's dimension filter. The constructor builds a
 * HyperCubeFilter from the cube and the main view model's builder, and the commands then act on
 * that one filter: they select or clear members in the axis tree, fill the filter from data, save
 * it as a custom filter, or save one axis as a global default. Slow saves run on a worker task
 * while IsBusy drives the busy indicator. After an await the code continues on the UI thread, so
 * message boxes and callbacks run there. The host window is closed through the SuccessAction and
 * RejectAction callbacks, and default-save results are reported through AxisDefaultFilterChanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using System.Threading.Tasks;
using System.Configuration;
using CommonServiceLocator;
using Welverio.CB.XBRL_Converter.Helpers;
using Welverio.CB.XBRL_Converter.Log;
using Welverio.CB.XBRL_Converter.Model;
using Welverio.CB.XBRL_Converter.View;
using Welverio.CB.XBRL_Converter.Xbrl_Handle;
using TaxonomyReader;

namespace Welverio.CB.XBRL_Converter.ViewModel
{
    public class FilterViewModel : ViewModelBase
    {
        private bool _isBusy;
        private string _busyContent;
        private readonly HyperCubeBO HyperCube; // Куб для которого устанавливается фильтр.

        private HyperCubeFilter _hyperCubeFilter;

        /// <summary>
        /// Invoked as-is by SetCustomSettingsCommand; when it is null the command does nothing.
        /// </summary>
        public SetCustomSettingsDelegate ActionSetCustomSettings { get; set; }
        public bool IsBusy
        {
            get
            {
                return _isBusy;
            }

            set 
            {
                if (_isBusy != value)
                {
                    _isBusy = value;
                    // Only the switch to busy sets the caption to the saving message; turning
                    // IsBusy off leaves the last caption in place.
                    if (_isBusy)
                        BusyContent = "Сохранение...";
                    RaisePropertyChanged("IsBusy");
                }
            }
        }

        public string BusyContent
        {
            get
            {
                return _busyContent;
            }

            set
            {
                if (_busyContent != value)
                {
                    _busyContent = value;
                    RaisePropertyChanged("BusyContent");
                }
            }
        }

        private AxisBase _selectedItem;
        /// <summary>
        /// Holds either an Axis or an AxisMember from the tree. The commands branch on which of the
        /// two it is, and any other value makes them do nothing.
        /// </summary>
        public AxisBase SelectedItem
        {
            get { return _selectedItem; }
            set
            {
                if (_selectedItem != value)
                {
                    _selectedItem = value;
                    RaisePropertyChanged("SelectedItem");
                    // A new selection changes which actions are possible, so the enabled-state
                    // properties are re-raised here for bindings to query again.
                    RaisePropertyChanged("IsMemberActionEnabled");
                    RaisePropertyChanged("IsAddEnabled");
                    RaisePropertyChanged("IsSaveDefaultEnabled");
                }
            }
        }

        /// <summary>
        /// Reads and writes the filter's own collection, so the view and the HyperCubeFilter share
        /// the same Axis objects and selections made in the UI reach the filter directly.
        /// </summary>
        public ObservableCollection<Axis> Axises
        {
            get { return _hyperCubeFilter.Axises; }
            set
            {
                if (_hyperCubeFilter.Axises != value)
                {
                    _hyperCubeFilter.Axises = value;
                }
            }
        }

        /// <summary>
        /// True for any selection. SaveDefaultCommandExecute still returns silently when the
        /// selection cannot be resolved to an axis.
        /// </summary>
        public bool IsSaveDefaultEnabled
        {
            get
            {
                if (SelectedItem != null)
                    return true;

                return false;
            }
        }

        /// <summary>
        /// Set to true only after a default save succeeds; nothing in this class sets it back to
        /// false.
        /// </summary>
        public bool WasGlobalSave { get; set; }
        public string DocumentId { get; set; }

        public FilterViewModel(HyperCubeBO hc, string documentId, string definitionExtendedLinkRole)
        {
            try
            {
                HyperCube = hc;
                DocumentId = documentId;
                var mv = ServiceLocator.Current.GetInstance<CommonInfrastructure.IMainViewModel>() as MainViewModel;
               
                // Every command and property that touches _hyperCubeFilter relies on this build.
                // If it throws, the catch below logs the error and the constructor still returns
                // normally.
                _hyperCubeFilter = HyperCubeFilter.BuildByDefinition(hc, mv.Builder,documentId ,CancellationToken.None, definitionExtendedLinkRole);
            }
            catch (Exception exception)
            {
                Logger.Log.Error("Ошибка при инициализации фильтра: " + exception.Message);
            }
        }

        /// <summary>
        /// Receives the dimension whose default was just saved, so the owner can reapply it
        /// elsewhere. It is called only when the save finished without error.
        /// </summary>
        public Action<HycDimension> AxisDefaultFilterChanged { get; set; }

        private Action _rejectAction;
        public Action RejectAction
        {
            get { return _rejectAction; }
            set
            {
                _rejectAction = value;
                RaisePropertyChanged("RejectAction");
            }
        }

        private Action _successAction;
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
        /// Each command below is created lazily on first access and then reused. None of them has a
        /// CanExecute predicate, so any preconditions are checked inside the execute methods.
        /// </summary>
        private RelayCommand _selectAllCommand;

        public ICommand SelectAllCommand
        {
            get { return _selectAllCommand ?? (_selectAllCommand = new RelayCommand(SelectAllCommandExecute)); }
        }

        private RelayCommand _clearSelectedCommand;
        public ICommand ClearSelectedCommand
        {
            get
            {
                return _clearSelectedCommand ?? (_clearSelectedCommand = new RelayCommand(ClearCommandExecute));
            }
        }

        private RelayCommand _setByDataCommand;
        public ICommand SetByDataCommand
        {
            get
            {
                return _setByDataCommand ?? (_setByDataCommand = new RelayCommand(SetByDataExecute));
            }

        }

        private RelayCommand _saveCommand;
        public ICommand SaveCommand
        {
            get
            {
                return _saveCommand ?? (_saveCommand = new RelayCommand(SaveCommandExecute));
            }

        }

        private RelayCommand _setCustomSettingsCommand;
        public ICommand SetCustomSettingsCommand
        {
            get
            {
                return _setCustomSettingsCommand ??
                       (_setCustomSettingsCommand = new RelayCommand(SetCustomSettingsExecute));
            }

        }

        private RelayCommand _cancelCommand;
        public ICommand CancelCommand
        {
            get
            {
                return _cancelCommand ?? (_cancelCommand = new RelayCommand(CancelCommandExecute));
            }

        }

        private RelayCommand _saveDefaultCommand;
        public ICommand SaveDefaultCommand
        {
            get
            {
                return _saveDefaultCommand ?? (_saveDefaultCommand = new RelayCommand(SaveDefaultCommandExecute));
            }

        }

        private RelayCommand _editOpenedDimensionsCommand;
        public ICommand EditOpenedDimensionsCommand
        {
            get
            {
                return _editOpenedDimensionsCommand ?? (_editOpenedDimensionsCommand = new RelayCommand(EditOpenedDimensionsCommandExecute));
            }
        }

        /// <summary>
        /// Builds the dimension list from the current axis selections. SaveCommandExecute passes it
        /// to CountNumOfMemberLeafs before saving.
        /// </summary>
        public List<HycDimension> GetFilter()
        {
            return _hyperCubeFilter.GetHyperCubeFilter();
        }

        /// <summary>
        /// Returns one error line for each non-typed axis with nothing selected, or an empty string
        /// when every such axis has a selection. For example, two empty explicit axes give a
        /// two-line message.
        /// </summary>
        private string GetExErrors()
        {
            StringBuilder result = new StringBuilder();
            foreach (Axis a in Axises.Where(a => !a.IsTyped))
            {
                if (!a.HasSelectedMembers())
                {
                    result.AppendLine(string.Format("Не заполнен фильтр по {0} измерению", a.Label));
                }
            }

            return result.ToString();
        }

        /// <summary>
        /// The counterpart for typed (open) axes. SaveCommandExecute checks these first, so
        /// typed-axis errors hide explicit-axis errors until the typed ones are resolved.
        /// </summary>
        private string GetTypedErrors()
        {
            StringBuilder result = new StringBuilder();
            foreach (Axis a in Axises.Where(a => a.IsTyped))
            {
                if (!a.HasSelectedMembers())
                {
                    result.AppendLine(string.Format("Не заполнены значения по открытому измерению {0}", a.Label));
                }
            }

            return result.ToString();
        }

        #region Member Commands
        /// <summary>
        /// The AxisMember check has to come before the Axis check. A selected member selects only
        /// its own subtree, while a selected axis selects every top-level member together with its
        /// descendants.
        /// </summary>
        private void SelectAllCommandExecute()
        {
            AxisMember axisMember = SelectedItem as AxisMember;
            if (axisMember != null)
            {
                SetSelectedForMemberTree(axisMember, true);
                return;
            }

            Axis a = SelectedItem as Axis;
            if (a != null)
            {
                foreach (AxisMember member in a.Members)
                {
                    SetSelectedForMemberTree(member, true);
                }
                return;
            }
        }

        /// <summary>
        /// Mirror of SelectAllCommandExecute that clears selection flags. Like that method, it does
        /// nothing for a null selection or any other type.
        /// </summary>
        private void ClearCommandExecute()
        {
            AxisMember axisMember = SelectedItem as AxisMember;
            if (axisMember != null)
            {
                SetSelectedForMemberTree(axisMember, false);
                return;
            }

            Axis a = SelectedItem as Axis;
            if (a != null)
            {
                foreach (AxisMember member in a.Members)
                {
                    SetSelectedForMemberTree(member, false);
                }
                return;
            }
        }

        #endregion

        #region OtherCommands

        private void SetCustomSettingsExecute()
        {
            if (ActionSetCustomSettings != null) ActionSetCustomSettings();
        }

        /// <summary>
        /// async void, so every failure has to be handled inside. The save is guarded by validation
        /// and a confirmation, runs on a worker task, and only after success notifies
        /// AxisDefaultFilterChanged and sets WasGlobalSave.
        /// </summary>
        private async void SaveDefaultCommandExecute()
        {
            var axis = SelectedItem as Axis;
            if (axis == null)
            {
                // When a member is selected, its owning axis is saved, so the default always
                // covers a whole axis.
                var selectedMember = SelectedItem as AxisMember;
                if (selectedMember != null)
                    axis = selectedMember.GetAxis();
            }
            if (axis == null)
            {
                return;
            }

            if (!axis.HasSelectedMembers())
            {
                MessageBox.Show("Не выбрано ни одного значения для оси",
                                "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Typed axes skip this check. For explicit axes it refuses the save when applying
            // these members globally would leave the axis with no selected values in another
            // definition.
            if (!axis.Dimension.IsTyped && _hyperCubeFilter.OtherDefinitionsHaveThisAxisAndWillBeEmptyAfterFiltering(axis.Dimension, axis.Members))
            {
                MessageBox.Show("Сохранение невозможно, так как текущая настройка фильтров для оси при глобальном сохранении приведет к тому, что в другом отчете для этой оси не будет выбрано ни одного значения.",
                                "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The confirmation text depends on whether the axis already has a default. The user
            // can decline either prompt, and declining exits before any save.
            if (_hyperCubeFilter.CheckDefaultFilterForAxis(axis))
            {
                if (MessageBox.Show("Изменить шаблон по умолчанию? Ранее введенные данные могут быть потеряны.", "",
                                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
            }
            else
            {
                if (MessageBox.Show("Сохранить значения данной оси по умолчанию? Ранее введенные данные могут быть потеряны.", "",
                                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
            }

            Exception error = null;

            try
            {
                IsBusy = true;

                // The save runs on a thread-pool task. Awaiting it brings its exception back here
                // and resumes on the UI thread, where IsBusy and the message boxes below can
                // safely be used.
                var task = Task.Factory.StartNew(() => _hyperCubeFilter.SaveAxisMembersAsDefault(axis));
                await task;
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Ошибка сохранение фильтра по умолчанию: " + ex.Message);
                error = ex;
            }
            finally
            {
                IsBusy = false;
            }

            if (error != null)
            {
                // A disk-full failure gets a dedicated message. Any other failure shows the
                // exception text, and in both cases the method returns before the success
                // notification.
                if (FileOperations.IsDiskFull(error))
                    MessageBox.Show("Сохранение невозвожно: недостаточно места на диске", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                else
                    MessageBox.Show(String.Format("При сохранение произошла ошибка: {0}", error.Message), "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (AxisDefaultFilterChanged != null)
            {
                AxisDefaultFilterChanged(_hyperCubeFilter.GetDimension(axis));
            }

            WasGlobalSave = true;
        }

        /// <summary>
        /// Opens a modal editor for the open (typed) axes, and on confirmation pushes the edits
        /// into the main view model's builder and package.
        /// </summary>
        private void EditOpenedDimensionsCommandExecute()
        {
            try
            {
                var ovm = new OpenedDimensionsViewModel(Axises);

                var w = new WindowWithButtonHelp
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
                    Content = new OpenedDimensionsControl(ovm),
                    Title = "Настройка открытых осей",
                    SizeToContent = SizeToContent.Manual,
                };

                ((OpenedDimensionsControl)w.Content).HorizontalAlignment = HorizontalAlignment.Stretch;
                ((OpenedDimensionsControl)w.Content).VerticalAlignment = VerticalAlignment.Stretch;
                w.HelpAction = () => MessageBox.Show(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive),
                                                     "Форма предназначена для настройки открытых осей точки входа.\r\n" +
                                                     "Добавьте, удалите или измените домены открытых осей и нажните кнопку «Сохранить».",
                                                     "Подсказка", MessageBoxButton.OK, MessageBoxImage.Information);

                // Both callbacks set DialogResult before closing. ShowDialog therefore returns
                // true only when the editor reports success, and false or null otherwise.
                ovm.RejectAction = () =>
                                    {
                                        w.DialogResult = false;
                                        w.Close();
                                    };
                ovm.SuccessAction = () =>
                                    {
                                        w.DialogResult = true;
                                        w.Close();
                                    };

                // The window is owned by whichever window is currently active, so it stays on top
                // of the filter dialog.
                w.Owner = Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive);
                var mv = ServiceLocator.Current.GetInstance<CommonInfrastructure.IMainViewModel>() as MainViewModel;
                if (w.ShowDialog() == true)
                {
                    List<HycDimension> deletedTypedMembers = ovm.GetDeletedTypedMembers();
                    List<HycDimension> changedTypedMembers = ovm.GetChangedTypedMembers();
                    // The definition is modified before UpdateDimensions and before facts are
                    // cleared, so that the builder sees the deleted and changed domains while the
                    // old state is still present.
                    mv.Builder.ModifyTypedDomainsInDefinition(deletedTypedMembers, changedTypedMembers, mv.Package.OpenedDimensions);

                    ovm.UpdateDimensions();

                    // Facts can refer to removed or renamed typed domains. Any deletion or change
                    // collapses the tree and discards every fact and fact value object in the
                    // builder.
                    if ((deletedTypedMembers != null && deletedTypedMembers.Count > 0) || (changedTypedMembers != null && changedTypedMembers.Count > 0))
                    {
                        mv.CollapseAllNodes();
                        mv.Builder.Facts.Clear();
                        mv.Builder.FactValueObjects.Clear();
                    }

                    // ChangesWereMade is checked separately from the two lists, so edits that
                    // neither delete nor change typed members still mark the package as dirty and
                    // rebuild this filter's typed axes.
                    if (ovm.ChangesWereMade)
                    {
                        mv.Package.ChangesInPackageWereMade = true;
                        mv.Package.ChangesInTreeWereMade = true;
                        _hyperCubeFilter.RefreshTypedAxises(HyperCube);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive),
                                "Ошибка при редактировании открытых осей (Подробности в лог-файле)",
                                "Ошибка!", MessageBoxButton.OK, MessageBoxImage.Error);
                Logger.Log.Error("Ошибка сохранения пакета : ", ex);
            }
        }

        /// <summary>
        /// async void: an exception from SetFilterByData is logged and shown, and IsBusy is reset
        /// in finally.
        /// </summary>
        private async void SetByDataExecute()
        {
            try
            {
                IsBusy = true;

                var task = Task.Factory.StartNew(() => _hyperCubeFilter.SetFilterByData());
                await task;
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Ошибка при заполнении фильтра по данным: " + ex.Message);
                MessageBox.Show(String.Format("Произошла ошибка: {0}", ex.Message), "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Steps run in this order: typed-axis errors, explicit-axis errors, the leaf-count limit,
        /// the background save, and finally SuccessAction. Each failed check shows a message and
        /// returns with the dialog still open. The outer catch only logs.
        /// </summary>
        private async void SaveCommandExecute()
        {
            try
            {
                string typedErrors = GetTypedErrors();
                if (!string.IsNullOrEmpty(typedErrors))
                {
                    MessageBox.Show(typedErrors, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                string exErrors = GetExErrors();
                if (!string.IsNullOrEmpty(exErrors))
                {
                    MessageBox.Show(exErrors, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                //Проверка на то, что не будет задано слишком много измерений (может вылететь OutOfMemmoryException)
                long numOfLeafs = TreeViewTaxonomyBuilder.CountNumOfMemberLeafs(GetFilter());
                string numToStr = numOfLeafs.ToString();
                // A count equal to TreeViewTaxonomyBuilder.MaxCount is shown as an open-ended
                // "more than" phrase instead of the exact number.
                if (numOfLeafs == TreeViewTaxonomyBuilder.MaxCount)
                    numToStr = "более 1 000 000";

                // The comparison uses _hyperCubeFilter.MaxLeafs. The number shown in the message
                // comes from the app.config key NumOfLeafsToBuildBranch, which a custom NumOfLeafs
                // setting overrides when that key exists.
                if (numOfLeafs > _hyperCubeFilter.MaxLeafs)
                {
                    int defaultNumOfLeafs = int.Parse(ConfigurationManager.AppSettings["NumOfLeafsToBuildBranch"]);
                    var controller = new CustomSettingsController();
                    if (controller.CheckSettingKey("NumOfLeafs"))
                        defaultNumOfLeafs = Convert.ToInt32(controller.GetValueByKey("NumOfLeafs"));

                    MessageBox.Show(string.Format("Куб содержит {0} аналитических разрезов. Установлено ограничение " + defaultNumOfLeafs + " аналитических разрезов. Дерево не может быть построено.", numToStr),
                                    "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                Exception error = null;

                try
                {
                    IsBusy = true;

                    // As with the default save, the work runs on a worker task. IsBusy is reset in
                    // finally, so the busy indicator clears even when the save fails.
                    var task = Task.Factory.StartNew(() => _hyperCubeFilter.SaveCustomFilter());
                    await task;
                }
                catch (Exception ex)
                {
                    Logger.Log.Error("Ошибка при сохранение пользовательского фильтра: " + ex.Message);
                    error = ex;
                }
                finally
                {
                    IsBusy = false;
                }

                if (error != null)
                {
                    if (FileOperations.IsDiskFull(error))
                        MessageBox.Show("Сохранение невозвожно: недостаточно места на диске", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    else
                        MessageBox.Show(String.Format("При сохранение произошла ошибка: {0}", error.Message), "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // SuccessAction runs only after a save without error. It is the hook through which
                // the host closes the dialog.
                if (SuccessAction != null)
                {
                    SuccessAction();
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Ошибка при сохранение фильтра: " + ex.Message);
            }
        }

        /// <summary>
        /// Delegates closing to RejectAction and does nothing when no callback is set. Exceptions
        /// from the callback are logged.
        /// </summary>
        private void CancelCommandExecute()
        {
            try
            {
                if (RejectAction != null)
                {
                    RejectAction();
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Ошибка при отмене сохранения фильтра: " + ex.Message);
            }
        }

        /// <summary>
        /// Prompts for a label and adds it as a new member of the selected axis, or of the axis
        /// that owns the selected member. An empty answer adds nothing.
        /// </summary>
        private void AddTypedMemberCommandExecute()
        {
            try
            {
                var inputBox = new InputBox("", "Введите название элемента оси", "");
                string rez = "";
                rez = inputBox.ShowDialog();
                if (rez != "")
                {
                    Axis axis;
                    var member = SelectedItem as AxisMember;
                    if (member != null)
                    {
                        axis = member.GetAxis();
                    }
                    else
                    {
                        axis = SelectedItem as Axis;
                    }
                    if (axis != null)
                    {
                        // Duplicates are detected by label, ignoring case. For example, if the
                        // axis already has "North", entering "north" adds nothing.
                        if (axis.Members.FirstOrDefault(m => string.Equals(m.Label, rez, StringComparison.OrdinalIgnoreCase)) == null)
                        {
                            HycDomain item = AxisMember.GetNewTypeHycDomain(rez);
                            item.IsSelected = true;
                            // Id and Label both take the entered text. The member and its domain
                            // are both marked selected, so the new value counts toward
                            // HasSelectedMembers right away, and IsNew flags it as user-created.
                            axis.Members.Add(new AxisMember(axis, item) { Id = rez, Label = rez, IsSelected = true, IsNew = true });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Ошибка при добавлении члена типизированной оси: " + ex.Message);
            }
        }
        #endregion

        /// <summary>
        /// Sets the flag on the member and then recurses depth-first through its Members, so the
        /// whole subtree ends up in the same state. A null member throws ArgumentNullException.
        /// </summary>
        private void SetSelectedForMemberTree(AxisMember member, bool setSelected)
        {
            if (member == null)
                throw new ArgumentNullException("member");
            member.IsSelected = setSelected;
            foreach (var child in member.Members)
            {
                SetSelectedForMemberTree(child, setSelected);
            }
        }
    }
}
