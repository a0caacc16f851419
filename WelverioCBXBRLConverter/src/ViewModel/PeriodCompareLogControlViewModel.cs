using System;
using System.Data;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using TaxonomyReaderApp;

namespace Welverio.CB.XBRL_Converter.ViewModel
{
    /// <summary>
    /// The log of the comparison with previous periods: the table the comparison fills, and the
    /// jump from a table link in it to that table in the tree, through OnTableHeaderClick.
    /// </summary>
    public class PeriodCompareLogControlViewModel : ViewModelBase
    {
        private DataTable _periodCompareTable = new DataTable();

        public event Action<TreeViewItem> OnTableHeaderClick;

        public DataTable PeriodCompareTable
        {
            get { return _periodCompareTable; }
            set
            {
                _periodCompareTable = value;
                RaisePropertyChanged("PeriodCompareTable");
            }
        }

        private RelayCommand<TreeViewItem> _moveFromTableCommand;
        public ICommand MoveFromTableCommand
        {
            get { return _moveFromTableCommand ?? (_moveFromTableCommand = new RelayCommand<TreeViewItem>(MoveFromTableCommandExecute)); }
        }

        private void MoveFromTableCommandExecute(TreeViewItem item)
        {
            if (OnTableHeaderClick != null)
            {
                OnTableHeaderClick(item);
            }
        }

        /// <summary>
        /// Empties the log, e.g. when another package is opened.
        /// </summary>
        public void Clear()
        {
            PeriodCompareTable = new DataTable();
        }
    }
}
