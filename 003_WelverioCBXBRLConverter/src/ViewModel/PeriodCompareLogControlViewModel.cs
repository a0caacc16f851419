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

        public PeriodCompareLogControlViewModel()
        {
            MoveFromTableCommand = new RelayCommand<TreeViewItem>(item => OnTableHeaderClick?.Invoke(item));
        }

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

        public ICommand MoveFromTableCommand { get; }

        /// <summary>
        /// Empties the log, e.g. when another package is opened.
        /// </summary>
        public void Clear()
        {
            PeriodCompareTable = new DataTable();
        }
    }
}
