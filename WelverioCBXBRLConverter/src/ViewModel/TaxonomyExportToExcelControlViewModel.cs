using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using TaxonomyReaderApp;

namespace Welverio.CB.XBRL_Converter.ViewModel
{
    /// <summary>
    /// The choices of an export to Excel: which reports, into which folder, and whether the
    /// sheets get number formats. The folder path may be at most availableNameLength long, so
    /// that the exported files' full names stay within what Windows accepts.
    /// </summary>
    public class TaxonomyExportToExcelControlViewModel : ViewModelBase, IDataErrorInfo
    {
        private readonly List<TreeViewItem> _reports;
        private readonly List<TreeViewItem> _reportsWithValues;
        private readonly int _availableNameLength;
        private bool _onlyReportsWithValues;
        private string _exportFolderPath = "";

        /// <param name="treeViewItems">The reports of the tree, in their order.</param>
        /// <param name="factValuesReports">The reports that hold fact values.</param>
        /// <param name="availableNameLength">The longest folder path allowed.</param>
        public TaxonomyExportToExcelControlViewModel(IEnumerable<TreeViewItem> treeViewItems, IEnumerable<TreeViewItem> factValuesReports, int availableNameLength)
        {
            _reports = treeViewItems?.ToList() ?? new List<TreeViewItem>();
            _reportsWithValues = factValuesReports?.ToList() ?? new List<TreeViewItem>();
            _availableNameLength = availableNameLength;
            _onlyReportsWithValues = _reportsWithValues.Count > 0;
            UseFormat = true;
            SelectedRoles = new ObservableCollection<object>();
        }

        /// <summary>
        /// The reports offered: all of them, or only those with values.
        /// </summary>
        public List<TreeViewItem> Roles
        {
            get { return OnlyReportsWithValues ? _reports.Where(_reportsWithValues.Contains).ToList() : _reports; }
        }

        public bool OnlyReportsWithValues
        {
            get { return _onlyReportsWithValues; }
            set
            {
                _onlyReportsWithValues = value;
                SelectedRoles.Clear();
                RaisePropertyChanged("OnlyReportsWithValues");
                RaisePropertyChanged("Roles");
            }
        }

        /// <summary>
        /// The reports selected in the grid.
        /// </summary>
        public ObservableCollection<object> SelectedRoles { get; }

        public string ExportFolderPath
        {
            get { return _exportFolderPath; }
            set
            {
                _exportFolderPath = value ?? "";
                RaisePropertyChanged("ExportFolderPath");
                RaisePropertyChanged("Error");
            }
        }

        public bool UseFormat { get; set; }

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

        private RelayCommand _selectAllCommand;
        public ICommand SelectAllCommand
        {
            get { return _selectAllCommand ?? (_selectAllCommand = new RelayCommand(SelectAll)); }
        }

        private RelayCommand _browseFolderCommand;
        public ICommand BrowseFolderCommand
        {
            get { return _browseFolderCommand ?? (_browseFolderCommand = new RelayCommand(BrowseFolder)); }
        }

        private RelayCommand _startCommand;
        public ICommand StartCommand
        {
            get { return _startCommand ?? (_startCommand = new RelayCommand(StartCommandExecute, () => Error == "")); }
        }

        private RelayCommand _cancelCommand;
        public ICommand CancelCommand
        {
            get { return _cancelCommand ?? (_cancelCommand = new RelayCommand(CancelCommandExecute)); }
        }

        private void CancelCommandExecute()
        {
            if (RejectAction != null)
            {
                RejectAction();
            }
        }

        private void StartCommandExecute()
        {
            if (SuccessAction != null)
            {
                SuccessAction();
            }
        }

        /// <summary>
        /// Why the folder path cannot be used, or "" when it can.
        /// </summary>
        public string Error
        {
            get { return this["ExportFolderPath"]; }
        }

        public string this[string columnName]
        {
            get
            {
                return columnName == "ExportFolderPath" && ExportFolderPath.Length > _availableNameLength
                    ? string.Format("Путь к каталогу для выгрузки не должен быть длиннее {0} символов.", _availableNameLength)
                    : "";
            }
        }

        /// <summary>
        /// The selected reports, in the tree's order.
        /// </summary>
        public List<TreeViewItem> GetRolesForExport()
        {
            return _reports.Where(SelectedRoles.Contains).ToList();
        }

        private void SelectAll()
        {
            SelectedRoles.Clear();
            foreach (var report in Roles)
            {
                SelectedRoles.Add(report);
            }
        }

        private void BrowseFolder()
        {
            using (var dialog = new FolderBrowserDialog { SelectedPath = ExportFolderPath })
            {
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    ExportFolderPath = dialog.SelectedPath;
                }
            }
        }
    }
}
