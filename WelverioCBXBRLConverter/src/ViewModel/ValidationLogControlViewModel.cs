/*
 * Holds the validation results shown by the log control: existence-assertion lines, error lines,
 * warning lines and a calculation table. DisplayRole chooses which of each line's TaxonomyMessage
 * entries is shown, and changing it rewrites MessageText on the lines and republishes the ByRole
 * collections the view binds to. The constructor reads the initial role from settings, and
 * ClearAll resets every list and the table. The four move commands only forward the clicked
 * TreeViewItem to OnTableHeaderClick for a subscriber to handle.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Windows.Input;
using TaxonomyReaderApp;
using WMM.Tapioca.Utilities;
using Welverio.CB.XBRL_Converter.Common;
using Welverio.CB.XBRL_Converter.Config;
using Welverio.CB.XBRL_Converter.Model;
using Welverio.CB.XBRL_Converter.View;
using CommonInfrastructure;

namespace Welverio.CB.XBRL_Converter.ViewModel
{
    public class ValidationLogControlViewModel : ViewModelBase
    {
        /// <summary>
        /// Raised by each of the four move commands with the item passed as the command parameter;
        /// nothing happens when there is no subscriber.
        /// </summary>
        public event Action<TreeViewItem> OnTableHeaderClick;

        public ExistenceAssertionEvaluationLogLine CurrentRequiredItem { get; set; }
        public EvaluationAssertionEvaluationLogLine CurrentErrorItem { get; set; }
        public EvaluationAssertionEvaluationLogLine WarningItem { get; set; }
        public DataRowView CurrentСalculationRow { get; set; }
        /// <summary>
        /// The full lists are filled by other code; the ByRole lists are new collections over the
        /// same line objects and only change when FilterLogByMessageRole runs again.
        /// </summary>
        public ObservableCollection<ExistenceAssertionEvaluationLogLineExt> RequiredList { get; set; }
        public ObservableCollection<EvaluationAssertionEvaluationLogLineExt> ErrorList { get; set; }
        public ObservableCollection<EvaluationAssertionEvaluationLogLineExt> WarningList { get; set; }

        public ObservableCollection<ExistenceAssertionEvaluationLogLineExt> RequiredListByRole { get; set; }
        public ObservableCollection<EvaluationAssertionEvaluationLogLineExt> ErrorListByRole { get; set; }
        public ObservableCollection<EvaluationAssertionEvaluationLogLineExt> WarningListByRole { get; set; }

        public List<MessageRole> AvailableRoles { get; set; }
        private MessageRole displayRole;

        public MessageRole DisplayRole
        {
            get
            {
                return displayRole;
            }
            set
            {
                // A null role falls back to DEFAULT_DISPLAY_ROLE, and setting a role equal to the
                // current one skips both refiltering and notification.
                MessageRole newDisplayRole = value != null ? value : MessageRole.DEFAULT_DISPLAY_ROLE;
                if (!newDisplayRole.Equals(displayRole))
                {
                    displayRole = newDisplayRole;
                    FilterLogByMessageRole();
                    RaisePropertyChanged(() => DisplayRole);
                }
            }
        }

        /// <summary>
        /// Each ByRole property gets a new collection instead of being changed in place, so
        /// bindings learn of the change through PropertyChanged rather than collection events.
        /// </summary>
        public void FilterLogByMessageRole()
        {
            RequiredListByRole = FilterExistenceAssertionLogItems(RequiredList);
            RaisePropertyChanged(() => RequiredListByRole);

            ErrorListByRole = FilterEvaluationAssertionLogItems(ErrorList);
            RaisePropertyChanged(() => ErrorListByRole);

            WarningListByRole = FilterEvaluationAssertionLogItems(WarningList);
            RaisePropertyChanged(() => WarningListByRole);
        }

        /// <summary>
        /// Keeps every line and only overwrites its MessageText for the current role; because the
        /// lines are shared, the full lists show the same text. Null input returns null.
        /// </summary>
        private ObservableCollection<ExistenceAssertionEvaluationLogLineExt> FilterExistenceAssertionLogItems(ObservableCollection<ExistenceAssertionEvaluationLogLineExt> fullList)
        {
            if (fullList == null)
            {
                return null;
            }
            List<ExistenceAssertionEvaluationLogLineExt> filteredList = fullList.ToList();
            filteredList.ForEach(item => item.MessageText = GetMessageByRole(item.Messages, displayRole));
            return new ObservableCollection<ExistenceAssertionEvaluationLogLineExt>(filteredList);
        }

        private ObservableCollection<EvaluationAssertionEvaluationLogLineExt> FilterEvaluationAssertionLogItems(ObservableCollection<EvaluationAssertionEvaluationLogLineExt> fullList)
        {
            if (fullList == null)
            {
                return null;
            }
            List<EvaluationAssertionEvaluationLogLineExt> filteredList = fullList.ToList();
            filteredList.ForEach(item => item.MessageText = GetMessageByRole(item.Messages, displayRole));
            return new ObservableCollection<EvaluationAssertionEvaluationLogLineExt>(filteredList);
        }

        /// <summary>
        /// Returns the text of the first message whose role equals displayRole, e.g. a line with
        /// only a default-role message shown under another role gets "". A null list also gives "".
        /// </summary>
        private string GetMessageByRole(IEnumerable<TaxonomyMessage> msgList, MessageRole displayRole)
        {
            if (msgList == null)
            {
                return "";
            }
            TaxonomyMessage message = msgList.FirstOrDefault(msg => msg.MessageRole.Equals(displayRole));
            return message != null ? message.TaxonomyMessageString : "";
        }


        private DataTable _сalculationTable;
        public DataTable СalculationTable
        {
            get { return _сalculationTable; }
            set
            {
                // Reference comparison, so only assigning a different DataTable instance raises
                // the notification.
                if (_сalculationTable != value)
                {
                    _сalculationTable = value;
                    RaisePropertyChanged("СalculationTable");
                }
            }
        }

        private RelayCommand _exportRequiredToExcelCommand;
        private RelayCommand _exportErrorsToExcelCommand;
        private RelayCommand _exportWarningToExcelCommand;

        public ICommand ExportRequiredToExcelCommand
        {
            get
            {
                // Each command is created on first read and cached, so the view always receives
                // the same instance.
                return _exportRequiredToExcelCommand ?? (_exportRequiredToExcelCommand
                    = new RelayCommand(ExportRequiredToExcel));
            }
        }

        public ICommand ExportErrorsToExcelCommand
        {
            get
            {
                return _exportErrorsToExcelCommand ?? (_exportErrorsToExcelCommand
                    = new RelayCommand(ExportErrorsToExcel));
            }
        }

        public ICommand ExportWarningToExcelCommand
        {
            get
            {
                return _exportWarningToExcelCommand ?? (_exportWarningToExcelCommand
                    = new RelayCommand(ExportWarningToExcel));
            }
        }

        private RelayCommand<TreeViewItem> _moveFromRequiredCommand;
        private RelayCommand<TreeViewItem> _moveFromErrorsCommand;
        private RelayCommand<TreeViewItem> _moveFromWarningCommand;
        private RelayCommand<TreeViewItem> _moveFromСalculationCommand;

        public ICommand MoveFromRequiredCommand
        {
            // The move commands all route their TreeViewItem parameter through OnTableHeaderClick.
            get { return _moveFromRequiredCommand ?? (_moveFromRequiredCommand = new RelayCommand<TreeViewItem>(MoveFromRequired)); }
        }
        public ICommand MoveFromErrorsCommand
        {
            get { return _moveFromErrorsCommand ?? (_moveFromErrorsCommand = new RelayCommand<TreeViewItem>(MoveFromErrors)); }
        }
        public ICommand MoveFromWarningCommand
        {
            get { return _moveFromWarningCommand ?? (_moveFromWarningCommand = new RelayCommand<TreeViewItem>(MoveFromWarning)); }
        }
        public ICommand MoveFromСalculationCommand
        {
            get { return _moveFromСalculationCommand ?? (_moveFromСalculationCommand = new RelayCommand<TreeViewItem>(MoveFromСalculation)); }
        }
        /// <summary>
        /// Initialised before the constructor body runs, so the constructor can read the saved
        /// MessageRole from it.
        /// </summary>
        CommonSettings settings = new CommonSettings(new CustomSettingsController());

        public ValidationLogControlViewModel()
        {
            // The lists must exist before DisplayRole is set, since that setter filters them and
            // would otherwise produce null ByRole lists.
            RequiredList = new ObservableCollection<ExistenceAssertionEvaluationLogLineExt>();
            ErrorList = new ObservableCollection<EvaluationAssertionEvaluationLogLineExt>();
            WarningList = new ObservableCollection<EvaluationAssertionEvaluationLogLineExt>();
            СalculationTable = new DataTable();

            // Lists every role so the view can offer them; DisplayRole then takes the saved role,
            // or the default if the setting is null.
            AvailableRoles = MessageRole.GetValues().ToList();
            DisplayRole = settings.MessageRole;
        }

        public void ClearAll()
        {
            // The full lists are emptied in place, so existing references and bindings to them
            // stay valid.
            RequiredList.Clear();
            ErrorList.Clear();
            WarningList.Clear();

            // A fresh table has six string columns plus a column holding a List of TreeViewItem
            // per row; assigning a new instance also raises the table notification.
            DataTable dt = new DataTable();
            dt.Columns.Add(LogTableHeaderManager.FormulaHeader, typeof(string));
            dt.Columns.Add(new DataColumn(LogTableHeaderManager.VariableLabelHeader, typeof(string)));
            dt.Columns.Add(new DataColumn(LogTableHeaderManager.DateHeader, typeof(string)));
            dt.Columns.Add(new DataColumn(LogTableHeaderManager.ContextDescriptionHeader, typeof(string)));
            dt.Columns.Add(new DataColumn(LogTableHeaderManager.ValueHeader, typeof(string)));
            dt.Columns.Add(new DataColumn(LogTableHeaderManager.CalculatedValueHeader, typeof(string)));
            dt.Columns.Add(new DataColumn(LogTableHeaderManager.TableHeader, typeof(List<TreeViewItem>)));
            СalculationTable = dt;

            // Refiltering replaces the ByRole collections with empty copies of the now-empty full
            // lists.
            FilterLogByMessageRole();
        }

        private void ExportRequiredToExcel()
        {
        }

        private void ExportErrorsToExcel()
        {
        }

        private void ExportWarningToExcel()
        {
        }

        private void MoveFromRequired(TreeViewItem item)
        {
            // The null check avoids invoking the event when no handler is attached.
            if (OnTableHeaderClick != null)
            {
                OnTableHeaderClick(item);
            }
        }

        private void MoveFromErrors(TreeViewItem item)
        {
            if (OnTableHeaderClick != null)
            {
                OnTableHeaderClick(item);
            }
        }

        private void MoveFromWarning(TreeViewItem item)
        {
            if (OnTableHeaderClick != null)
            {
                OnTableHeaderClick(item);
            }
        }

        private void MoveFromСalculation(TreeViewItem item)
        {
            if (OnTableHeaderClick != null)
            {
                OnTableHeaderClick(item);
            }
        }

    }
}
