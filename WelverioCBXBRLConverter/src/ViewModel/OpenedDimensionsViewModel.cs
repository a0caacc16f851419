/*
 * Lets the user edit the typed members of the package's opened dimensions in a dialog. The
 * constructor gets the builder from the main view model through the service locator. It then
 * builds a sorted Axis tree with one AxisMember per existing domain, and marks the axes the caller
 * passed in as current. The add, rename, delete and import commands change only this tree and set
 * ChangesWereMade. Every rename, and each deletion of a member not added in this dialog, is also
 * recorded per axis Id in two dictionaries of domain-less dimension copies. UpdateDimensions
 * writes added members back into the package, and the two Get methods expose the recorded
 * deletions and renames.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using CommonServiceLocator;
using Welverio.CB.XBRL_Converter.Log;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using Welverio.CB.XBRL_Converter.Model;
using Welverio.CB.XBRL_Converter.Xbrl_Handle;
using TaxonomyReader;

namespace Welverio.CB.XBRL_Converter.ViewModel
{
    public class OpenedDimensionsViewModel : ViewModelBase
    {
        #region Атрибуты
        private bool _isBusy = false;
        private string _busyContent;

        /// <summary>
        /// Holds either an Axis or an AxisMember from the tree. The add, import, rename and delete
        /// commands branch on which of the two it is.
        /// </summary>
        private AxisBase _selectedItem;

        /// <summary>
        /// Callbacks set from outside this class. Save and Cancel only invoke them, so what happens
        /// on confirm or cancel depends entirely on what is assigned here.
        /// </summary>
        private Action _rejectAction;
        private Action _successAction;

        private RelayCommand _saveCommand;
        private RelayCommand _cancelCommand;

        private RelayCommand _addTypedMemberCommand;
        private RelayCommand _changeTypedMemberCommand;
        private RelayCommand _deleteTypedMemberCommand;
        private RelayCommand _importTypedMembersCommand;

        #endregion

        #region Свойства

        /// <summary>
        /// Set to true when members are added, imported or renamed, and on the first recorded
        /// deletion for an axis. Nothing in this class resets it to false.
        /// </summary>
        public bool ChangesWereMade { get; set; }
        
        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                if (_isBusy != value)
                {
                    _isBusy = value;
                    // The saving text replaces BusyContent only when IsBusy turns true. Turning it
                    // false leaves the last text in place.
                    if (_isBusy == true)
                    {
                        BusyContent = "Сохранение...";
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
                if (_busyContent != value)
                {
                    _busyContent = value;
                    RaisePropertyChanged("BusyContent");
                }
            }
        }
        public AxisBase SelectedItem
        {
            get { return _selectedItem; }
            set
            {
                if (_selectedItem != value)
                {
                    _selectedItem = value;

                    RaisePropertyChanged("SelectedItem");
                    // IsMemberActionEnabled and IsAddEnabled are computed from SelectedItem and
                    // have no setters. Their change must be announced here, or anything bound to
                    // them keeps a stale value.
                    RaisePropertyChanged("IsMemberActionEnabled");
                    RaisePropertyChanged("IsAddEnabled");
                }
            }
        }

        //Отображаемые в настоящий момент оси
        public ObservableCollection<Axis> Axises { get; set; }

        public bool IsMemberActionEnabled
        {
            get
            {
                // The is test alone already rejects null. The result is true only when a member,
                // not an axis, is selected.
                if (SelectedItem != null && SelectedItem is AxisMember)
                {
                    return true;
                }
                return false;
            }
        }

        public bool IsAddEnabled
        {
            get
            {
                // Any selected node, axis or member, allows adding, because the add command
                // resolves a member to its parent axis.
                if (SelectedItem != null)
                {
                    return true;
                }
                return false;
            }
        }

        private TreeViewTaxonomyBuilder Builder { get; set; }

        //Словарь для перечня удаленных типизированных членов Dimension -> Domains
        Dictionary<string, HycDimension> deletedTypedAxisMembersDictionary = new Dictionary<string, HycDimension>();
        /// <summary>
        /// Keyed by axis Id. Each value is a copy of the axis dimension without its domains, and
        /// each rename appends a domain carrying both the new DisplayName and the OldName. The
        /// deleted-members dictionary above has the same shape but stores only DisplayName.
        /// </summary>
        Dictionary<string, HycDimension> changedTypedAxisMembersDictionary = new Dictionary<string, HycDimension>();
        #endregion
        /// <summary>
        /// currentAxises may be null. Its axes are matched to the opened dimensions by Href, and
        /// only to set IsCurrentAxis.
        /// </summary>
        public OpenedDimensionsViewModel(ObservableCollection<Axis> currentAxises)
        {
            // On any exception the error is only logged. Axises may then hold only the axes built
            // so far, unsorted, or stay null when the failure comes before it is created.
            try
            {
                //Заполнение коллекции осей актуальными на данный период осями-члены
                var mainViewModel = ServiceLocator.Current.GetInstance<CommonInfrastructure.IMainViewModel>() as MainViewModel;
                // Builder is kept for later use: deletion asks it whether facts exist, and
                // UpdateDimensions writes through its Package.
                Builder = mainViewModel.Builder;
                Axises = new ObservableCollection<Axis>();
                foreach (var dim in mainViewModel.Builder.Package.OpenedDimensions)
                {
                    var label = "";
                    //Для меток конкретньной таксономии
                    var element = Builder.GetElement(dim.Href, ref label, true, "", "");
                    Axis axis = new Axis(dim);
                    axis.Href = dim.Href;
                    axis.Id = element.Id;
                    axis.Name = element.Name;
                    // GetElement fills label through the ref argument. An empty result falls back
                    // to the dimension's own label.
                    axis.Label = string.IsNullOrEmpty(label) ? dim.Dimension_Label : label;
                    axis.IsTyped = dim.IsTyped;
                    //Если на контролле была отмечена ось, отмечаем её в списке всех осей
                    if (currentAxises != null && currentAxises.FirstOrDefault(ax => ax.Dimension.Href == dim.Href) != null)
                    {
                        axis.IsCurrentAxis = true;
                    }
                    Axises.Add(axis);

                    // Each existing domain becomes a member whose Id and Label are both the
                    // domain's DisplayName. The selection flag is copied to both the new domain
                    // and the member.
                    var members = dim.Domains;
                    if (members != null)
                    {
                        foreach (var domain in members)
                        {
                            var d = AxisMember.GetNewTypeHycDomain(domain.DisplayName);
                            d.IsSelected = domain.IsSelected;
                            axis.Members.Add(new AxisMember(axis, d)
                            {
                                Id = domain.DisplayName,
                                Label = domain.DisplayName,
                                IsSelected = domain.IsSelected
                            });
                        }
                    }
                }
                // The sorted copy replaces the collection inside the constructor, before anything
                // can bind to it; Axises itself raises no change notification. Members within each
                // axis keep their package order.
                Axises = new ObservableCollection<Axis>(Axises.OrderBy(p => p.Label));
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Ошибка при инициализации формы открытых осей: " + ex.Message);
            }
        }
        #region Команды
        public Action RejectAction
        {
            get { return _rejectAction; }
            set
            {
                _rejectAction = value;
                RaisePropertyChanged("RejectAction");
            }
        }

        public Action SuccessAction
        {
            get { return _successAction; }
            set
            {
                _successAction = value;
                RaisePropertyChanged("SuccessAction");
            }
        }

        public System.Windows.Input.ICommand SaveCommand
        {
            // Each command is created on first access and cached, so every binding receives the
            // same instance.
            get { return _saveCommand ?? (_saveCommand = new RelayCommand(SaveCommandExecute)); }
        }

        public System.Windows.Input.ICommand CancelCommand
        {
            get
            {
                return _cancelCommand ?? (_cancelCommand = new RelayCommand(CancelCommandExecute));
            }
        }

        public System.Windows.Input.ICommand AddTypedMemberCommand
        {
            get
            {
                return _addTypedMemberCommand ?? (_addTypedMemberCommand = new RelayCommand(AddTypedMemberCommandExecute));
            }
        }

        public System.Windows.Input.ICommand ChangeTypedMemberCommand
        {
            get
            {
                return _changeTypedMemberCommand ?? (_changeTypedMemberCommand = new RelayCommand(ChangeTypedMemberCommandExecute));
            }
        }

        public System.Windows.Input.ICommand DeleteTypedMemberCommand
        {
            get
            {
                return _deleteTypedMemberCommand ?? (_deleteTypedMemberCommand = new RelayCommand(DeleteTypedMemberCommandExecute));
            }
        }

        public System.Windows.Input.ICommand ImportTypedMembersCommand
        {
            get
            {
                return _importTypedMembersCommand ?? (_importTypedMembersCommand = new RelayCommand(ImportTypedMembersCommandExecute));
            }
        }

        #endregion

        #region Методы

        //Проставление в библиотеке выбранных на стороне контрола осей и их типизированных членов.
        public void UpdateDimensions()
        {
            // Walks the package's dimensions rather than the tree, matching each one to its Axis
            // by Href. This pass only adds domains: renames and deletions exist only in the two
            // recorded dictionaries.
            foreach (var dim in Builder.Package.OpenedDimensions)
            {
                var value = Axises.FirstOrDefault(d => d.Href == dim.Href);
                foreach (var domain in value.Members)
                {
                    UpdateDomain(dim, domain);
                }
            }
        }
        /// <summary>
        /// Adds a typed domain named after the member's label unless the dimension already has a
        /// domain with exactly that DisplayName (case-sensitive). Example: with domains A and B and
        /// members A, B and C, only C is added. A member renamed from B to D adds D, while B stays.
        /// </summary>
        private void UpdateDomain(HycDimension dimension, AxisMember member)
        {
            if (dimension.Domains == null)
            {
                dimension.Domains = new List<HycDomain>();
            }
            if (dimension.Domains.FirstOrDefault(d => d.DisplayName == member.Label) == null)
            {
                var d = new HycDomain()
                {
                    DisplayName = member.Label,
                    IsTyped = true
                };
                dimension.Domains.Add(d);
            }
        }

        public List<HycDimension> GetDeletedTypedMembers()
        {
            // Returns a new list each call, but the HycDimension objects in it are the same ones
            // the dictionary holds.
            return deletedTypedAxisMembersDictionary.Values.ToList();
        }
        public List<HycDimension> GetChangedTypedMembers()
        {
            return changedTypedAxisMembersDictionary.Values.ToList();
        }
        #endregion

        #region Методы команд
        private void SaveCommandExecute()
        {
            try
            {
                // A null callback is skipped. An exception thrown by the callback is logged, not
                // shown.
                if (SuccessAction != null)
                {
                    SuccessAction.Invoke();
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Ошибка при сохранение фильтра: " + ex.Message);
            }
        }

        private void CancelCommandExecute()
        {
            try
            {
                if (RejectAction != null)
                    RejectAction.Invoke();
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Ошибка при отмене сохранения фильтра: " + ex.Message);
            }
        }

        private void AddTypedMemberCommandExecute()
        {
            try
            {
                var inputBox = new InputBox("", "Введите название элемента оси", "");
                var rez = "";
                // An empty string from the dialog is treated as no input, so nothing is added.
                if ((rez = inputBox.ShowDialog()) != "")
                {
                    Axis axis;
                    // When a member is selected, the new member goes to its parent axis. With
                    // nothing selected both casts yield null and the command does nothing.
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
                        // Names are compared ignoring case. For example, with an existing member
                        // Tax, entering tax is rejected with the duplicate message.
                        if (axis.Members.FirstOrDefault(m => string.Equals(m.Label, rez, StringComparison.OrdinalIgnoreCase)) == null)
                        {
                            var d = AxisMember.GetNewTypeHycDomain(rez);
                            // The member is flagged IsNew, so a later deletion removes it from the
                            // tree without recording it as a deleted package domain.
                            axis.Members.Add(new AxisMember(axis, d)
                            {
                                Id = rez,
                                Label = rez,
                                IsSelected = true,
                                IsNew = true,
                            });
                            ChangesWereMade = true;
                        }
                        else
                        {
                            MessageBox.Show("Элемент с таким именем уже существует", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Ошибка при добавлении домена типизированной оси: " + ex.Message);
            }
        }

        private void ChangeTypedMemberCommandExecute()
        {
            
                // Only members can be renamed. With an axis selected the command does nothing.
                var member = SelectedItem as AxisMember;
                if (member != null)
                {
                    var inputBox = new InputBox("", "Введите новое название элемента оси", member.Label);
                    var rez = "";
                    if ((rez = inputBox.ShowDialog()) != "")
                    {
                        // The trimmed input is compared with the current label, so entering the
                        // same name with extra spaces changes nothing.
                        if (rez.Trim() != member.Label)
                        {
                            var axis = member.GetAxis();
                            if (axis.Members.FirstOrDefault(m => string.Equals(m.Label, rez, StringComparison.OrdinalIgnoreCase)) != null)
                            {
                                MessageBox.Show("Элемент с таким именем уже существует", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                                return;
                            }
                            member.Label = rez.Trim();
                            HycDimension changedDimension;
                            // The first rename on an axis creates its domain-less dimension copy.
                            // Later renames on that axis append to the same copy.
                            if (!changedTypedAxisMembersDictionary.TryGetValue(axis.Id, out changedDimension))
                            {
                                changedDimension = axis.CopyDimensionWithoutDomains(axis.Dimension);
                                changedTypedAxisMembersDictionary.Add(axis.Id, changedDimension);
                            }
                            if (changedDimension.Domains == null)
                            {
                                changedDimension.Domains = new List<HycDomain>();
                            }
                            // Each rename appends a new domain. DisplayName gets the new label,
                            // while OldName comes from member.Domain, which this method does not
                            // update.
                            var d = AxisMember.GetNewTypeHycDomain(member.Domain.Domain_Label);
                            d.DisplayName = member.Label;
                            d.OldName = member.Domain.Domain_Label;
                            changedDimension.Domains.Add(d);
                            ChangesWereMade = true;
                        }
                    }
                }
        }

        private void DeleteTypedMemberCommandExecute()
        {
            try
            {
                var member = SelectedItem as AxisMember;
                if (member != null)
                {
                    var axis = member.GetAxis();
                    // Builder reports whether the package holds facts for this member's Id on the
                    // dimension. If so, a stronger warning is shown; otherwise a plain
                    // confirmation appears. Declining either one leaves everything unchanged.
                    if (Builder.ExistFactsOfRemoveTypedMember(axis.Dimension, member.Id))
                    {
                        if (MessageBox.Show("Удаляемый домен имеет заполненные показатели, удалить?", "Предупреждение", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                        {
                            return;
                        }
                    }
                    else
                    {
                        if (MessageBox.Show("Вы уверены, что хотите удалить данный элемент оси?", "", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                        {
                            return;
                        }
                    }
                    if (axis != null)
                    {
                        // The index is read before removal so the selection can move to the
                        // previous sibling. Removing the first member (index 0) selects the axis
                        // itself. Example: removing the third of three members selects the second.
                        int index = axis.Members.IndexOf(member);
                        axis.Members.Remove(member);
                        if (index > 0)
                        {
                            SelectedItem = axis.Members[index - 1];
                        }
                        else
                        {
                            SelectedItem = axis;
                        }

                        // Members added or imported in this dialog were never in the package, so
                        // removing them from the tree is enough.
                        if (member.IsNew)
                        {
                            return;
                        }
                        HycDimension deletedDimension;
                        // As with renames, the first deletion on an axis creates its domain-less
                        // copy, and later ones append to it. ChangesWereMade is set only at that
                        // first creation.
                        if (!deletedTypedAxisMembersDictionary.TryGetValue(axis.Id, out deletedDimension))
                        {
                            deletedDimension = axis.CopyDimensionWithoutDomains(axis.Dimension);
                            deletedTypedAxisMembersDictionary.Add(axis.Id, deletedDimension);
                            ChangesWereMade = true;
                        }
                        if (deletedDimension.Domains == null)
                        {
                            deletedDimension.Domains = new List<HycDomain>();
                        }
                        // The recorded domain carries the member's current label as its
                        // DisplayName.
                        var d = AxisMember.GetNewTypeHycDomain(member.Domain.Domain_Label);
                        d.DisplayName = member.Label;
                        deletedDimension.Domains.Add(d);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Ошибка при удалении члена типизированной оси: " + ex.Message);
            }
        }

        private void ImportTypedMembersCommandExecute()
        {
            Axis axis;
            // The target axis is resolved the same way as in the add command. With nothing
            // selected, no file is asked for.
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
                var inputBox = new InputBox("", "Выберите путь к файлу импорта", "", true);
                var filePath = "";
                if ((filePath = inputBox.ShowDialog()) != "")
                {
                    // Errors from reading the file are logged and also shown to the user, unlike
                    // the add and delete commands, which only log.
                    try
                    {
                        ImportTypedMembers(axis, filePath);
                    }
                    catch (Exception ex)
                    {
                        Logger.Log.Error("Ошибка при импорте членов типизированной оси: " + ex.Message);
                        MessageBox.Show(ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Adds each line of the file as a new member of the typed axis.
        /// </summary>
        private void ImportTypedMembers(Axis axis, string filePath)
        {
            // Exceptions are not caught here; the import command handles them. Members added
            // before a failing line stay in the tree.
            string lineOfText;
            // Reads with code page 1251 unless the file starts with a byte order mark, which takes
            // precedence because detection is switched on.
            using (System.IO.StreamReader file = new System.IO.StreamReader(filePath, Encoding.GetEncoding(1251), true))
            {
                while ((lineOfText = file.ReadLine()) != null)
                {
                    string filtrString = System.Text.RegularExpressions.Regex.Replace(lineOfText, @"[^a-zA-Zа-яА-Я0-9_.,!@#$%^&*()-+=\|/><]+ ", "",System.Text.RegularExpressions.RegexOptions.Compiled);
                    // When the pattern removes anything, the cleaned text replaces the line and a
                    // warning quoting the original line is logged.
                    if (filtrString != lineOfText)
                    {
                        Logger.Log.Warn("Элемент с именем " + lineOfText + " содержит запрещенные символы. Запрещенные символы удалены. ");
                        lineOfText = filtrString;
                    }
                    // Only lines of 1 to 499 characters are kept. Empty or longer lines are logged
                    // and skipped.
                    if (lineOfText.Length > 0 && lineOfText.Length < 500)
                    {
                        // Each line is checked, ignoring case, against members already present,
                        // including ones added earlier from the same file. Repeated lines are
                        // added once, and lines matching existing members are skipped without a
                        // message.
                        if (axis.Members.FirstOrDefault(m => string.Equals(m.Label, lineOfText, StringComparison.OrdinalIgnoreCase)) == null)
                        {
                            var d = AxisMember.GetNewTypeHycDomain(filePath);
                            // Imported members are IsNew and, unlike typed-in ones, are not
                            // explicitly marked selected.
                            axis.Members.Add(new AxisMember(axis, d)
                            {
                                Id = lineOfText,
                                Label = lineOfText,
                                IsNew = true,
                            });
                            ChangesWereMade = true;
                        }
                    }
                    else 
                    {
                        Logger.Log.Warn("Элемент с именем " + lineOfText + " не загружен, так как имеет слишком большую длину или пустой.  ");
                    }
                }
            }
        }
        #endregion
    }
}
