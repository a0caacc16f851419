using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Input;
using CommonServiceLocator;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Microsoft.Win32;
using Welverio.CB.XBRL_Converter.Model;

namespace Welverio.CB.XBRL_Converter.ViewModel
{
    /// <summary>
    /// Adds a previous period to the open package, or edits one: its name, its dates and the
    /// XBRL file that holds its report. A new period is added to the package's periods before
    /// SuccessAction gets it; an edited one gets the new values only on success.
    /// </summary>
    public class PackagePeriodControlViewModel : ViewModelBase, IDataErrorInfo
    {
        private static readonly string[] CheckedProperties = { "Name", "StartDate", "EndDate", "XbrlFileName" };

        private readonly bool _isNew;
        private readonly ContextPeriod _periodEdit;
        private string _name = "";
        private DateTime? _startDate;
        private DateTime? _endDate;
        private string _xbrlFileName = "";

        public PackagePeriodControlViewModel(bool isNew, ContextPeriod periodEdit)
        {
            _isNew = isNew;
            _periodEdit = periodEdit;
            if (periodEdit != null)
            {
                _name = periodEdit.Name;
                _startDate = periodEdit.StartDate;
                _endDate = periodEdit.EndDate;
                _xbrlFileName = periodEdit.XbrlFileName ?? "";
            }
            BrowseXbrlFileCommand = new RelayCommand(BrowseXbrlFile);
            SaveCommand = new RelayCommand(Save, () => Error == "");
            CancelCommand = new RelayCommand(() => RejectAction?.Invoke());
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; RaisePropertyChanged("Name"); }
        }

        public DateTime? StartDate
        {
            get { return _startDate; }
            set { _startDate = value; RaisePropertyChanged("StartDate"); RaisePropertyChanged("EndDate"); }
        }

        public DateTime? EndDate
        {
            get { return _endDate; }
            set { _endDate = value; RaisePropertyChanged("EndDate"); RaisePropertyChanged("StartDate"); }
        }

        public string XbrlFileName
        {
            get { return _xbrlFileName; }
            set { _xbrlFileName = value ?? ""; RaisePropertyChanged("XbrlFileName"); }
        }

        public Action RejectAction { get; set; }

        public Action<ContextPeriod> SuccessAction { get; set; }

        public ICommand BrowseXbrlFileCommand { get; }

        public ICommand SaveCommand { get; }

        public ICommand CancelCommand { get; }

        private static PackageModel OpenPackage
        {
            get { return (ServiceLocator.Current.GetInstance<CommonInfrastructure.IMainViewModel>() as MainViewModel)?.Package; }
        }

        public string Error
        {
            get { return CheckedProperties.Select(p => this[p]).FirstOrDefault(e => e != "") ?? ""; }
        }

        public string this[string columnName]
        {
            get
            {
                switch (columnName)
                {
                    case "Name":
                        if (string.IsNullOrWhiteSpace(Name))
                        {
                            return "Не указано наименование периода.";
                        }
                        return OpenPackage != null && OpenPackage.ContextPeriods.Any(p => p != _periodEdit && p.Name == Name)
                            ? "Период с таким наименованием уже есть в пакете."
                            : "";
                    case "StartDate":
                        return StartDate.HasValue ? "" : "Не указана дата начала периода.";
                    case "EndDate":
                        if (!EndDate.HasValue)
                        {
                            return "Не указана дата окончания периода.";
                        }
                        return StartDate.HasValue && EndDate < StartDate ? "Дата окончания периода раньше даты его начала." : "";
                    case "XbrlFileName":
                        return XbrlFileName == "" || File.Exists(XbrlFileName) ? "" : "Файл не найден.";
                }
                return "";
            }
        }

        private void BrowseXbrlFile()
        {
            var dialog = new OpenFileDialog { Filter = "XBRL (*.xbrl;*.xml)|*.xbrl;*.xml|Все файлы (*.*)|*.*" };
            if (dialog.ShowDialog() == true)
            {
                XbrlFileName = dialog.FileName;
            }
        }

        private void Save()
        {
            var period = _periodEdit ?? new ContextPeriod();
            period.Name = Name;
            period.StartDate = StartDate.Value;
            period.EndDate = EndDate.Value;
            period.XbrlFileName = XbrlFileName;
            if (_isNew)
            {
                OpenPackage.ContextPeriods.Add(period);
            }
            SuccessAction?.Invoke(period);
        }
    }
}
