using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using CommonInfrastructure;
using CommonServiceLocator;
using Diwen.Xbrl;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Microsoft.Win32;
using Welverio.CB.XBRL_Converter.Log;
using Welverio.CB.XBRL_Converter.Model;

namespace Welverio.CB.XBRL_Converter.ViewModel
{
    /// <summary>
    /// Loads report data into the open package: the CSV files of units, contexts, values and
    /// (optionally) footnotes, or an XBRL instance, through ParseCSV on a worker thread. Values
    /// already filled in are replaced only if asked; previous periods met in the data are added
    /// to the package if asked. What could not be loaded goes to LstLogLoadCsv.
    /// </summary>
    public class AddReportDataWindowViewModel : ViewModelBase
    {
        private readonly object _logLock = new object();
        private bool _isCsv = true;
        private bool _isLoadCsvXbrl;
        private readonly Dictionary<string, string> _paths = new Dictionary<string, string>
        {
            { "Unit", "" }, { "Context", "" }, { "Value", "" }, { "FootNote", "" }, { "Xbrl", "" }
        };

        public ObservableCollection<LogLoadCsv> LstLogLoadCsv { get; set; }

        public ObservableCollection<CsvValuesSource> LstValueCsv { get; set; }

        /// <summary>
        /// The dialog's window: the owner of the file dialogs.
        /// </summary>
        public Window Win { get; set; }

        public CancellationTokenSource TokenSourceForLoadCsvXbrl { get; private set; }

        /// <summary>
        /// The parser of the running or last load; cancelling a load sets its TypeError.
        /// </summary>
        public ParseCSV parseCsv { get; private set; }

        public bool IsLoadCsvXbrl
        {
            get { return _isLoadCsvXbrl; }
            private set { Set(ref _isLoadCsvXbrl, value); }
        }

        public bool IsCsv
        {
            get { return _isCsv; }
            set
            {
                Set(ref _isCsv, value);
                RaisePropertyChanged("IsXbrl");
            }
        }

        public bool IsXbrl
        {
            get { return !IsCsv; }
            set { IsCsv = !value; }
        }

        /// <summary>
        /// The path of the file named: Unit, Context, Value, FootNote (optional) or Xbrl.
        /// </summary>
        public string this[string file]
        {
            get { return _paths[file]; }
            set
            {
                _paths[file] = value ?? "";
                RaisePropertyChanged("Item[]");
            }
        }

        /// <summary>
        /// Replace a value that is already filled in.
        /// </summary>
        public bool IsReLoadValue { get; set; }

        /// <summary>
        /// Add to the package the previous periods that the data has values for.
        /// </summary>
        public bool IsAutoCreatePeriods { get; set; }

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

        private RelayCommand<string> _browseCommand;
        /// <summary>
        /// Chooses the file named by the parameter: Unit, Context, Value, FootNote or Xbrl.
        /// </summary>
        public ICommand BrowseCommand
        {
            get { return _browseCommand ?? (_browseCommand = new RelayCommand<string>(Browse)); }
        }

        private RelayCommand _loadCommand;
        public ICommand LoadCommand
        {
            get { return _loadCommand ?? (_loadCommand = new RelayCommand(Load, CanLoad)); }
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

        private void Browse(string file)
        {
            var dialog = new OpenFileDialog
            {
                Filter = file == "Xbrl" ? "XBRL (*.xbrl;*.xml)|*.xbrl;*.xml|Все файлы (*.*)|*.*" : "CSV (*.csv)|*.csv|Все файлы (*.*)|*.*"
            };
            if (dialog.ShowDialog(Win) != true)
            {
                return;
            }
            this[file] = dialog.FileName;
        }

        private bool CanLoad()
        {
            if (IsLoadCsvXbrl)
            {
                return false;
            }
            return IsCsv
                ? File.Exists(this["Unit"]) && File.Exists(this["Context"]) && File.Exists(this["Value"]) && (this["FootNote"] == "" || File.Exists(this["FootNote"]))
                : File.Exists(this["Xbrl"]);
        }

        private async void Load()
        {
            var main = ServiceLocator.Current.GetInstance<IMainViewModel>() as MainViewModel;
            if (main?.Package == null || main.Builder == null)
            {
                MessageBox.Show("Нет открытого пакета отчетности.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            var parser = parseCsv = new ParseCSV(main.Package, main.Builder, LstLogLoadCsv, LstValueCsv);
            var tokenSource = TokenSourceForLoadCsvXbrl = new CancellationTokenSource();
            parser.AddPastPeriod += main.AddPastPeriodHandler;
            if (LstLogLoadCsv != null)
            {
                // The parser writes the log from the worker thread.
                BindingOperations.EnableCollectionSynchronization(LstLogLoadCsv, _logLock);
            }
            bool isCsv = IsCsv, reload = IsReLoadValue, autoPeriods = IsAutoCreatePeriods;
            IsLoadCsvXbrl = true;
            try
            {
                await Task.Run(() =>
                {
                    if (isCsv)
                    {
                        LoadCsv(parser, tokenSource, reload, autoPeriods);
                    }
                    else
                    {
                        LoadXbrl(parser, main, tokenSource.Token, reload, autoPeriods);
                    }
                });
            }
            catch (Exception ex)
            {
                parser.TypeError = TypeErrorLoad.CancelError;
                Logger.Log.Error("Ошибка при загрузке файла отчетности.", ex);
            }
            finally
            {
                parser.AddPastPeriod -= main.AddPastPeriodHandler;
                IsLoadCsvXbrl = false;
            }
            if (parser.TypeError == TypeErrorLoad.CancelUser)
            {
                RejectAction?.Invoke();
                return;
            }
            MessageBox.Show(parser.TypeError == TypeErrorLoad.AllOk ? "Загрузка завершена."
                            : parser.TypeError == TypeErrorLoad.Problem ? "Загрузка завершена с замечаниями, см. журнал загрузки."
                            : "Загрузка прервана из-за ошибок, см. журнал загрузки.",
                            "Загрузка", MessageBoxButton.OK,
                            parser.TypeError == TypeErrorLoad.AllOk ? MessageBoxImage.Information : MessageBoxImage.Warning);
            SuccessAction?.Invoke();
        }

        /// <summary>
        /// Checks the templates' columns and keys first; a template error stops the load before
        /// any value is set.
        /// </summary>
        private void LoadCsv(ParseCSV parser, CancellationTokenSource tokenSource, bool reload, bool autoPeriods)
        {
            parser.Test_Csv_1Etap(this["Unit"], this["Context"], this["Value"], tokenSource);
            if (parser.TypeError == TypeErrorLoad.CancelError || tokenSource.IsCancellationRequested)
            {
                return;
            }
            parser.LoadUnitsFromCSV(this["Unit"], tokenSource);
            parser.LoadContextFromCSV(this["Context"], tokenSource, autoPeriods);
            parser.LoadValueFromCSV(this["Value"], tokenSource, autoPeriods);
            var footNoteLink = new FootNoteLink();
            footNoteLink.Create();
            if (this["FootNote"] != "" && !tokenSource.IsCancellationRequested)
            {
                parser.LoadFootNoteFromCSV(this["FootNote"], footNoteLink, tokenSource);
            }
            if (tokenSource.IsCancellationRequested)
            {
                return;
            }
            int notLoaded = 0;
            parser.LoadValueNew(reload, tokenSource.Token, ref notLoaded, footNoteLink, autoPeriods);
        }

        private void LoadXbrl(ParseCSV parser, MainViewModel main, CancellationToken token, bool reload, bool autoPeriods)
        {
            Instance instance = null;
            int count = 0;
            if (parser.LoadAllFromXbrl(this["Xbrl"], main, false, token, ref instance, ref count, autoPeriods))
            {
                parser.LoadValueNew(reload, token, ref count, instance.FootNoteLinkObj, autoPeriods);
            }
        }
    }
}
