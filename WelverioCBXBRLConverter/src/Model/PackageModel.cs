using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using Diwen.Xbrl;
using TaxonomyReader;
using Welverio.CB.XBRL_Converter.Xbrl_Handle;

namespace Welverio.CB.XBRL_Converter.Model
{
    /// <summary>
    /// A reporting package: the report's taxonomy entry point, periods, units and attached files,
    /// kept in the package folder as &lt;Name&gt;.pkg by XmlSerializer. The XBRL instance itself is
    /// kept in the folder's OutXBRLFileName and is not part of the .pkg.
    /// </summary>
    public class PackageModel : INotifyPropertyChanged
    {
        private bool _isAdditionalPeriodNeeded;
        private Instance _xbrlInstance;
        private listUnits _listUnits;

        public PackageModel()
        {
            CurrentContextPeriod = new ContextPeriod();
            ContextPeriods = new ObservableCollection<ContextPeriod>();
            Units = new ObservableCollection<Unit>();
            Files = new ObservableCollection<FileItem>();
            OpenedDimensions = new List<HycDimension>();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string Name { get; set; }

        /// <summary>
        /// The package folder. On open it is set from the folder the .pkg was read from.
        /// </summary>
        public string PathForPackage { get; set; }

        /// <summary>
        /// The taxonomy version, the folder name under Taxonomies.
        /// </summary>
        public string Version { get; set; }

        public string OgrnValue { get; set; }

        public string CatalogPath { get; set; }

        /// <summary>
        /// The entry-point schema's path below the program folder, starting with a backslash.
        /// </summary>
        public string XsdPointEntryName { get; set; }

        /// <summary>
        /// The file name of the saved XBRL instance in the package folder.
        /// </summary>
        public string OutXBRLFileName { get; set; }

        public EntryPoint EntryPoint { get; set; }

        public ContextPeriod CurrentContextPeriod { get; set; }

        public ContextPeriod CurrentAdditionalContextPeriod { get; set; }

        /// <summary>
        /// The previous periods the report is compared with.
        /// </summary>
        public ObservableCollection<ContextPeriod> ContextPeriods { get; set; }

        /// <summary>
        /// The units chosen for the package.
        /// </summary>
        public ObservableCollection<Unit> Units { get; set; }

        public ObservableCollection<FileItem> Files { get; set; }

        /// <summary>
        /// Whether the report also has a period from 1 January to the end of the current period.
        /// Setting it to true makes sure that period exists.
        /// </summary>
        public bool IsAdditionalPeriodNeeded
        {
            get { return _isAdditionalPeriodNeeded; }
            set
            {
                _isAdditionalPeriodNeeded = value;
                if (value && CurrentAdditionalContextPeriod == null)
                {
                    CurrentAdditionalContextPeriod = new ContextPeriod();
                }
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsAdditionalPeriodNeeded"));
            }
        }

        [XmlIgnore]
        public bool ChangesInPackageWereMade { get; set; }

        [XmlIgnore]
        public bool ChangesInTreeWereMade { get; set; }

        [XmlIgnore]
        public string PackageFullName
        {
            get { return PathForPackage + "\\" + Name + ".pkg"; }
        }

        /// <summary>
        /// The instance being edited; an empty one on the package's entry point until one is
        /// loaded from OutXBRLFileName or imported.
        /// </summary>
        [XmlIgnore]
        public Instance XBRLInstance
        {
            get { return _xbrlInstance ?? (_xbrlInstance = InstanceCreator.CreateEmptyInstance(this)); }
            set { _xbrlInstance = value; }
        }

        /// <summary>
        /// The footnotes of the instance.
        /// </summary>
        [XmlIgnore]
        public FootNoteLink FootNoteLink
        {
            get { return XBRLInstance.FootNoteLinkObj; }
            set { XBRLInstance.FootNoteLinkObj = value; }
        }

        /// <summary>
        /// The full unit list (Config\UnitsFullList.xml) with the package's units beside it.
        /// </summary>
        [XmlIgnore]
        public listUnits ListUnits
        {
            get { return _listUnits ?? (_listUnits = listUnits.LoadObj(this)); }
            set { _listUnits = value; }
        }

        /// <summary>
        /// The typed dimensions of the package's taxonomy with the members entered for them.
        /// </summary>
        [XmlIgnore]
        public List<HycDimension> OpenedDimensions { get; set; }

        /// <summary>
        /// The validator's loaded taxonomy, kept between validations.
        /// </summary>
        [XmlIgnore]
        public WMM.Tapioca.Dts CachedDts { get; set; }

        /// <summary>
        /// The number of the tree's fixed columns (name, value, additional value), after which the
        /// previous periods' columns stand.
        /// </summary>
        [XmlIgnore]
        public int IndexOfAdditionalColumnsInGrid
        {
            get { return 3; }
        }

        /// <summary>
        /// The caption of the current report's column in the comparison with previous periods.
        /// </summary>
        [XmlIgnore]
        public string HeaderForCurrentPeriod
        {
            get { return string.Format("{0:dd.MM.yyyy} - {1:dd.MM.yyyy}", CurrentContextPeriod.StartDate, CurrentContextPeriod.EndDate); }
        }

        /// <summary>
        /// The previous period with this name, or null.
        /// </summary>
        public ContextPeriod GetContextByName(string name)
        {
            return ContextPeriods.FirstOrDefault(p => p.Name == name);
        }

        /// <summary>
        /// The report's periods other than the given one: the current period, the additional one
        /// when needed, and the other previous periods.
        /// </summary>
        public IEnumerable<ContextPeriod> GetPeriodsWithoutCurrent(ContextPeriod period)
        {
            var periods = new List<ContextPeriod> { CurrentContextPeriod };
            if (IsAdditionalPeriodNeeded && CurrentAdditionalContextPeriod != null)
            {
                periods.Add(CurrentAdditionalContextPeriod);
            }
            periods.AddRange(ContextPeriods.Where(p => p != period));
            return periods;
        }
    }
}
