using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using CommonInfrastructure;
using CommonServiceLocator;
using Diwen.Xbrl;
using TaxonomyReader;
using TaxonomyReader.Model.BusinessObjects;
using TaxonomyReaderApp;
using Welverio.CB.XBRL_Converter.Config;
using Welverio.CB.XBRL_Converter.Helpers;
using Welverio.CB.XBRL_Converter.Model;
using Welverio.CB.XBRL_Converter.Properties;
using Welverio.CB.XBRL_Converter.ViewModel;

namespace Welverio.CB.XBRL_Converter.Xbrl_Handle
{
    /// <summary>
    /// The taxonomy side of the builder: the package's entry point loaded through the taxonomy
    /// reader, and the lookups of elements, labels, role names and namespace prefixes over it.
    /// </summary>
    public partial class TreeViewTaxonomyBuilder
    {
        /// <summary>
        /// The preferred label role of a row that reports the value at the start of the period.
        /// </summary>
        public const string START_LABEL = "http://www.xbrl.org/2003/role/periodStartLabel";

        private const string STANDARD_LABEL = "http://www.xbrl.org/2003/role/label";

        /// <summary>
        /// Upper bound of the member combinations counted by CountNumOfMemberLeafs (appSettings
        /// MaxCount), set by the last builder created.
        /// </summary>
        public static int MaxCount { get; private set; } = 1000000;

        private readonly HashSet<string> _factsWithEmptyScenarioOrSegmentForBegin = new HashSet<string>();
        private readonly HashSet<string> _factsWithEmptyScenarioOrSegmentForEnd = new HashSet<string>();
        private readonly HashSet<string> _factsWithEmptyScenarioOrSegmentForPeriod = new HashSet<string>();
        private bool _factsFromDefinitionsWithEmptyScenarioOrSegmentFilled;
        private bool _factsExistInPresentationsFilled;

        // Lookups over the entry point and all its imports, built once by the constructor.
        private readonly List<XsdBO> _allTaxonomies = new List<XsdBO>();
        private readonly Dictionary<string, Tuple<ElementBO, XsdBO>> _elementsByHref = new Dictionary<string, Tuple<ElementBO, XsdBO>>();
        private readonly Dictionary<string, Tuple<ElementBO, XsdBO>> _elementsByQName = new Dictionary<string, Tuple<ElementBO, XsdBO>>();
        private readonly Dictionary<ElementBO, XsdBO> _xsdOfElement = new Dictionary<ElementBO, XsdBO>();
        private readonly Dictionary<string, List<LabelBO>> _labelsByHref = new Dictionary<string, List<LabelBO>>();
        private readonly Dictionary<string, string> _prefixByNamespace = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _defaultMemberByDimension = new Dictionary<string, string>();

        /// <summary>
        /// Loads the taxonomy of the entry point xsdPath (served from the serialized cache of the
        /// version when the taxonomy was installed) and the filters saved for the package.
        /// reportDate is the end of the current period; prevReportDate the day before it starts.
        /// </summary>
        public TreeViewTaxonomyBuilder(string xsdPath, DateTime reportDate, DateTime prevReportDate, Unit defaultUnit, Unit pureUnit, Unit sharesUnit, string version, string catalogPath)
        {
            ReportDate = reportDate;
            PrevReportDate = prevReportDate;
            DefaultUnit = defaultUnit;
            PureUnit = pureUnit;
            SharesUnit = sharesUnit;
            Package = GetMainPackage();

            string xbrlDirPath = "";
            string serializedDirPath = GetSerializedDirPath(version, ref xbrlDirPath);
            var taxonomyLoader = new TaxonomyLoader(Path.GetDirectoryName(xbrlDirPath), serializedDirPath, null, version, "Taxonomies", catalogPath);
            Taxonomy = taxonomyLoader.LoadEntireTaxonomy(xsdPath, true, null);
            IndexTaxonomy(Taxonomy);

            var settings = new CommonSettings(new CustomSettingsController());
            MaxCountOfLeafs = settings.NumOfLeafs;
            MaxCount = settings.MaxCount;

            string entryPointId = Package?.EntryPoint?.PathToXsd;
            CustomFilter = FilterHelper.LoadEntryPointCustomFilter(version, entryPointId, Settings.Default.CustomFilterFileName) ?? new SerializableDictionary<string, List<AxisFilter>>();
            CustomTmpFilter = FilterHelper.LoadEntryPointCustomFilter(version, entryPointId, Settings.Default.CustomTmpFilterFileName) ?? new SerializableDictionary<string, List<AxisFilter>>();
            DefaultFilter = FilterHelper.LoadEntryPointDefaultFilter(entryPointId, version, Settings.Default.DefaultFilterFileName);
        }

        public XsdBO Taxonomy { get; private set; }

        /// <summary>
        /// The package the tree was built for.
        /// </summary>
        public PackageModel Package { get; private set; }

        public DateTime ReportDate { get; private set; }

        public DateTime PrevReportDate { get; private set; }

        public Unit DefaultUnit { get; private set; }

        public Unit PureUnit { get; private set; }

        public Unit SharesUnit { get; private set; }

        /// <summary>
        /// The most member combinations a table may open with (setting NumOfLeafs).
        /// </summary>
        public int MaxCountOfLeafs { get; private set; }

        public SerializableDictionary<string, List<AxisFilter>> CustomFilter { get; private set; }

        public SerializableDictionary<string, List<AxisFilter>> CustomTmpFilter { get; private set; }

        public SerializableDictionary<string, List<DomainInfo>> DefaultFilter { get; private set; }

        /// <summary>
        /// The taxonomy loader of the XBRL processor that validates the instances.
        /// </summary>
        public WMM.Tapioca.Loader Loader
        {
            get { return WMM.Tapioca.Loader.GetInstance(); }
        }

        public IEnumerable<XsdBO> TaxonomyAndAllImportsWithDefinitionsOnly
        {
            get { return _allTaxonomies.Where(t => t.DefLink != null && t.DefLink.Count > 0); }
        }

        public IEnumerable<XsdBO> TaxonomyAndAllImportsWithPresentationsOnly
        {
            get { return _allTaxonomies.Where(t => t.PresLink != null && t.PresLink.Count > 0); }
        }

        private static PackageModel GetMainPackage()
        {
            return (ServiceLocator.Current.GetInstance<IMainViewModel>() as MainViewModel)?.Package;
        }

        /// <summary>
        /// Folder of the parsed-taxonomy cache of a version; xbrlDirPath receives the version's
        /// folder &lt;program&gt;\Taxonomies\&lt;version&gt;.
        /// </summary>
        public static string GetSerializedDirPath(string version, ref string xbrlDirPath)
        {
            xbrlDirPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Taxonomies", version);
            return Path.Combine(xbrlDirPath, "Serialized") + Path.DirectorySeparatorChar;
        }

        private void IndexTaxonomy(XsdBO xsd)
        {
            if (xsd == null || _allTaxonomies.Contains(xsd))
            {
                return;
            }
            _allTaxonomies.Add(xsd);
            foreach (Match m in Regex.Matches(xsd.NameSpacesAll ?? "", "xmlns:([^=\\s]+)=\"([^\"]*)\""))
            {
                // A schema's own prefix for its target namespace wins over other schemas' ones.
                if (!_prefixByNamespace.ContainsKey(m.Groups[2].Value) || m.Groups[2].Value == xsd.TargetNamespace)
                {
                    _prefixByNamespace[m.Groups[2].Value] = m.Groups[1].Value;
                }
            }
            foreach (var element in xsd.Elements ?? new List<ElementBO>())
            {
                var pair = Tuple.Create(element, xsd);
                _elementsByHref[xsd.XsdName + "#" + element.Id] = pair;
                _elementsByQName[xsd.TargetNamespace + ":" + element.Name] = pair;
                _xsdOfElement[element] = xsd;
            }
            foreach (var label in (xsd.LabLink ?? new List<LabelLinkbaseBO>()).SelectMany(l => l.Labels))
            {
                List<LabelBO> labels;
                if (!_labelsByHref.TryGetValue(label.Href, out labels))
                {
                    _labelsByHref.Add(label.Href, labels = new List<LabelBO>());
                }
                labels.Add(label);
            }
            foreach (var dim in (xsd.DefLink ?? new List<DefinitonLinkbaseBO>()).SelectMany(l => l.DefintionLinks).Where(d => d.DefaultDimensions != null).SelectMany(d => d.DefaultDimensions))
            {
                if (dim.Href != null && dim.Domains.Count > 0)
                {
                    _defaultMemberByDimension[dim.Href] = dim.Domains[0].Href;
                }
            }
            foreach (var import in xsd.ImportedXsds ?? new List<XsdBO>())
            {
                IndexTaxonomy(import);
            }
        }

        private Tuple<ElementBO, XsdBO> FindByHref(string href)
        {
            Tuple<ElementBO, XsdBO> pair = null;
            if (href != null && !_elementsByHref.TryGetValue(href, out pair))
            {
                // An href with a path ("a/b/x.xsd#id") names its schema by the file name.
                int slash = href.LastIndexOfAny(new[] { '/', '\\' });
                _elementsByHref.TryGetValue(href.Substring(slash + 1), out pair);
            }
            return pair;
        }

        /// <summary>
        /// The element an href ("schema.xsd#id") points at; name receives its label in the role
        /// prefLabelRole when withLabel is set. Null when no loaded schema declares it.
        /// </summary>
        public ElementBO GetElement(string href, ref string name, bool withLabel, string prefLabelRole, string schemaPath, string actualSchemaPath = null)
        {
            var pair = FindByHref(href) ?? FindByHref(schemaPath);
            if (pair != null && withLabel)
            {
                name = GetLabel(href, prefLabelRole, pair.Item2);
            }
            return pair?.Item1;
        }

        /// <summary>
        /// The element named name in the namespace nsUri, and the schema that declares it.
        /// </summary>
        public ElementBO GetElement(string nsUri, string name, out XsdBO xsd)
        {
            Tuple<ElementBO, XsdBO> pair;
            _elementsByQName.TryGetValue(nsUri + ":" + name, out pair);
            xsd = pair?.Item2;
            return pair?.Item1;
        }

        /// <summary>
        /// The label of an element in the given role (the standard label when the role is empty
        /// or has no label), Russian first. Empty when the element has no label.
        /// </summary>
        public string GetLabel(string href, string role, XsdBO xsd)
        {
            List<LabelBO> labels;
            if (href == null || !_labelsByHref.TryGetValue(href, out labels))
            {
                return "";
            }
            var inRole = labels.Where(l => l.LabelRole == (string.IsNullOrEmpty(role) ? STANDARD_LABEL : role)).ToList();
            if (inRole.Count == 0)
            {
                inRole = labels.Where(l => l.LabelRole == STANDARD_LABEL).ToList();
            }
            return (inRole.FirstOrDefault(l => l.Lang == "ru") ?? inRole.FirstOrDefault())?.Label ?? "";
        }

        /// <summary>
        /// The definition of the role type that roleHref ("schema.xsd#id") or roleUri names;
        /// defaultName when the taxonomy has none.
        /// </summary>
        public string GetLabelRoleName(XsdBO taxonomy, string roleHref, string roleUri, string defaultName)
        {
            string file = roleHref?.Split('#')[0];
            string id = roleHref?.Split('#').Last();
            var roleType = _allTaxonomies.Where(t => t.RoleTypes != null && (file == null || t.XsdName == file || t == taxonomy))
                .SelectMany(t => t.RoleTypes)
                .FirstOrDefault(r => (id != null && r.Id == id) || (!string.IsNullOrEmpty(roleUri) && r.RoleURI == roleUri));
            return string.IsNullOrEmpty(roleType?.Definition) ? defaultName : roleType.Definition;
        }

        /// <summary>
        /// The prefix the taxonomy declares for a namespace. A namespace that no schema declares
        /// gets a new prefix, which GetFullNmspByPrefix then maps back.
        /// </summary>
        public string GetPrefixByFullNmsp(string nmsp)
        {
            if (nmsp == null)
            {
                return null;
            }
            string prefix;
            if (!_prefixByNamespace.TryGetValue(nmsp, out prefix))
            {
                prefix = "ns" + _prefixByNamespace.Count;
                _prefixByNamespace.Add(nmsp, prefix);
            }
            return prefix;
        }

        /// <summary>
        /// The namespace of a prefix, matched without case because fact prefixes are kept in
        /// lower case.
        /// </summary>
        public string GetFullNmspByPrefix(string prefix)
        {
            return _prefixByNamespace.FirstOrDefault(p => string.Equals(p.Value, prefix, StringComparison.OrdinalIgnoreCase)).Key;
        }

        /// <summary>
        /// The hypercube of the definition link with the given role, for a dimension whose
        /// targetRole points there.
        /// </summary>
        public static HyperCubeBO GetHyperCubeRef(XsdBO taxonomy, string targetRole)
        {
            return (taxonomy?.DefLink ?? new List<DefinitonLinkbaseBO>()).SelectMany(l => l.DefintionLinks)
                .Where(d => d.ExtendedLinkRole == targetRole).Select(GetHyperCubeAll).FirstOrDefault(h => h != null);
        }

        public bool CheckIfDimensionHasDefaultMember(HycDimension dim)
        {
            return dim.Href != null && _defaultMemberByDimension.ContainsKey(dim.Href);
        }

        private bool IsDefaultMember(HycDimension dim, string memberHref)
        {
            string member;
            return dim.Href != null && _defaultMemberByDimension.TryGetValue(dim.Href, out member) && member == memberHref;
        }

        public void SetElementToTaxonomyObject(HycElement el)
        {
            var pair = FindByHref(el.Href);
            el.Element = pair?.Item1;
            el.XSD_OfElement = pair?.Item2;
        }

        public void SetElementToPresentation(PresentationBO presentation, bool withChildren)
        {
            presentation.Element = FindByHref(presentation.Href)?.Item1;
            if (withChildren && presentation.Children != null)
            {
                presentation.Children.ForEach(c => SetElementToPresentation(c, true));
            }
        }

        /// <summary>
        /// "namespace:name" of the element of a presentation entry.
        /// </summary>
        public string GetNmspAndNameForTaxObj(PresentationBO presentation)
        {
            var pair = FindByHref(presentation.Href);
            return pair == null ? null : pair.Item2.TargetNamespace + ":" + pair.Item1.Name;
        }

        public string GetFullNmspAndNameForTaxObj(HycElement el)
        {
            return el.XSD_OfElement?.TargetNamespace + ":" + el.Element?.Name;
        }

        public static string GetNmspAndNameOfFact(Fact fact)
        {
            return fact.Metric.Namespace + ":" + fact.ElementName;
        }

        /// <summary>
        /// The element of the tree (itself or a descendant) whose "namespace:name" is given.
        /// </summary>
        private HycElement CheckElementsAndReturnHycElement(List<HycElement> elements, string nmspAndName)
        {
            foreach (var el in elements ?? new List<HycElement>())
            {
                if (el == null)
                {
                    continue;
                }
                if (el.Element == null)
                {
                    SetElementToTaxonomyObject(el);
                }
                if (el.Element != null && GetFullNmspAndNameForTaxObj(el) == nmspAndName)
                {
                    return el;
                }
                var found = CheckElementsAndReturnHycElement(el.Children, nmspAndName);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Adds every entry of the presentation trees, depth first, to allPresentations.
        /// </summary>
        public static void GetAllElementsOfPresentation(List<PresentationBO> presentations, List<PresentationBO> allPresentations)
        {
            foreach (var presentation in presentations ?? new List<PresentationBO>())
            {
                allPresentations.Add(presentation);
                GetAllElementsOfPresentation(presentation.Children, allPresentations);
            }
        }

        /// <summary>
        /// The entry of the presentation trees whose element is a hypercube.
        /// </summary>
        public PresentationBO GetHyperCubeItemOfPresentation(List<PresentationBO> presentations)
        {
            var all = new List<PresentationBO>();
            GetAllElementsOfPresentation(presentations, all);
            return all.FirstOrDefault(p => FindByHref(p.Href)?.Item1.SubstitutionGroup == XsdSubstitutionGroup.hypercubeItem);
        }

        /// <summary>
        /// Lists the elements of the presentation-only roles of a taxonomy, which are reported
        /// without dimensions, by the period role they allow.
        /// </summary>
        private void GetPresentation(XsdBO taxonomy)
        {
            foreach (var presLink in taxonomy.PresLink.SelectMany(p => p.PresentationLinks))
            {
                if (CheckIfPresentationHasDefinition(taxonomy, presLink))
                {
                    continue;
                }
                var all = new List<PresentationBO>();
                GetAllElementsOfPresentation(presLink.Presentations, all);
                foreach (var presentation in all)
                {
                    var pair = FindByHref(presentation.Href);
                    if (pair == null || pair.Item1.IsAbstract)
                    {
                        continue;
                    }
                    string key = pair.Item2.TargetNamespace + ":" + pair.Item1.Name;
                    if (pair.Item1.PeriodType == XsdPeriodType.Duration)
                    {
                        _factsWithEmptyScenarioOrSegmentForPeriod.Add(key);
                    }
                    else if (presentation.PreferredLabelRole == START_LABEL)
                    {
                        _factsWithEmptyScenarioOrSegmentForBegin.Add(key);
                    }
                    else
                    {
                        _factsWithEmptyScenarioOrSegmentForEnd.Add(key);
                    }
                }
            }
        }

        /// <summary>
        /// The top node of the branch that holds item (item itself when it has no parent).
        /// </summary>
        public static TreeViewItem GetUpperParent(TreeViewItem item)
        {
            return item?.Parent == null ? item : GetUpperParent(item.Parent);
        }

        /// <summary>
        /// The number of member combinations the dimensions open: the product of the leaf members
        /// of each dimension, stopped at MaxCount.
        /// </summary>
        public static long CountNumOfMemberLeafs(List<HycDimension> dimensions)
        {
            long count = 1;
            foreach (var dim in dimensions ?? new List<HycDimension>())
            {
                count = Math.Min(count * CountLeafs(dim.Domains), MaxCount);
            }
            return count;
        }

        private static long CountLeafs(List<HycDomain> domains)
        {
            return (domains ?? new List<HycDomain>()).Sum(d => d.ChildDomains == null || d.ChildDomains.Count == 0 ? 1 : CountLeafs(d.ChildDomains));
        }
    }
}
