using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using Diwen.Xbrl;
using TaxonomyReader;
using TaxonomyReaderApp;
using Welverio.CB.XBRL_Converter.Model;

namespace Welverio.CB.XBRL_Converter.Xbrl_Handle
{
    /// <summary>
    /// The tree side of the builder: the report nodes, the tables with their member levels and
    /// rows, and the fact values that the rows share through Facts and FactValueObjects.
    /// </summary>
    public partial class TreeViewTaxonomyBuilder
    {
        // The notAll hypercubes that cut combinations out of an all hypercube.
        private readonly Dictionary<HyperCubeBO, List<HyperCubeBO>> _exclusions = new Dictionary<HyperCubeBO, List<HyperCubeBO>>();

        /// <summary>
        /// The report tree built by GetTreeViewItems.
        /// </summary>
        public ObservableCollection<TreeViewItem> TreeViewItems { get; private set; }

        /// <summary>
        /// The facts of the rows built so far and of the values loaded, by AxisMemberId.
        /// </summary>
        public Dictionary<string, FactValue> Facts { get; } = new Dictionary<string, FactValue>();

        /// <summary>
        /// The value holders, by ValueClass.GetKey. Facts that report the same element in the
        /// same context share one.
        /// </summary>
        public Dictionary<string, ValueClass> FactValueObjects { get; } = new Dictionary<string, ValueClass>();

        /// <summary>
        /// One node per report (extended link role); its tables or rows are built when it is
        /// expanded (FillPresentationNode). Definitions go first so that every typed dimension is
        /// shared through Package.OpenedDimensions.
        /// </summary>
        public ObservableCollection<TreeViewItem> GetTreeViewItems()
        {
            TreeViewItems = new ObservableCollection<TreeViewItem>();
            CreateTreeByDefinitions(TreeViewItems);
            CreateTreeByPresentations(TreeViewItems, null);
            return TreeViewItems;
        }

        /// <summary>
        /// Builds the children of a second-level node or a member: for a table or a member, the
        /// members of the next axis, or the rows once every axis is on the path; for a
        /// presentation entry, its presentation subtree.
        /// </summary>
        public void CreateChildTree(XsdBO taxonomy, PresentationBO presentation, TreeViewItem node, DefinitionLinkBO definition, CancellationToken token)
        {
            if (!node.IsTable && !node.IsMember)
            {
                AddPresentationChildren(taxonomy, presentation?.Children, node, definition, token);
                return;
            }
            // A table reads its filter each time it opens, so a filter saved meanwhile applies.
            if (node.IsTable || node.FilteredDimensions == null)
            {
                node.FilteredDimensions = HyperCubeFilter.BuildByDefinition(node.MyHyperCube, this, node.Href + definition.ExtendedLinkRole, token, definition.ExtendedLinkRole)?.GetHyperCubeFilter();
            }
            if (node.IsMemberParent)
            {
                // Child members were built with the member; after an unload they come back.
                node.Children.Where(c => c.IsEmptyTemporaryItem).ToList().ForEach(c => node.Children.Remove(c));
                if (node.Children.Count == 0)
                {
                    var dim = node.FilteredDimensions.First(d => d.Href == node.DimensionHref);
                    AddMembers(node, dim, FindDomain(dim.Domains, node.Href)?.ChildDomains, node.AxisesHrefsAlreadyBuilt.Take(node.AxisesHrefsAlreadyBuilt.Count - 1).ToList(), token);
                }
                return;
            }
            var built = node.AxisesHrefsAlreadyBuilt ?? new List<string>();
            var next = (node.FilteredDimensions ?? new List<HycDimension>()).FirstOrDefault(d => !built.Contains(d.Href));
            if (next != null)
            {
                AddMembers(node, next, next.Domains, built, token);
            }
            else
            {
                PresentationLinkBO presLink = null;
                CheckIfDefinitionHasPresentation(taxonomy, definition, ref presLink);
                var allPresentations = new List<PresentationBO>();
                GetAllElementsOfPresentation(presLink?.Presentations, allPresentations);
                AddRows(node, new List<HycElement> { node.MyHyperCube.HycPrimElement }, allPresentations, token);
            }
        }

        private static HycDomain FindDomain(List<HycDomain> domains, string href)
        {
            foreach (var domain in domains ?? new List<HycDomain>())
            {
                var found = domain.Href == href ? domain : FindDomain(domain.ChildDomains, href);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        private void AddPresentationChildren(XsdBO taxonomy, List<PresentationBO> presentations, TreeViewItem parent, DefinitionLinkBO definition, CancellationToken token)
        {
            foreach (var presentation in presentations ?? new List<PresentationBO>())
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }
                string name = "";
                var element = GetElement(presentation.Href, ref name, true, presentation.PreferredLabelRole, presentation.Element_Href_Schema_Path);
                var item = new TreeViewItem(string.IsNullOrEmpty(name) ? presentation.Element_Label : name, presentation.Href, true)
                {
                    Parent = parent, MyTaxonomy = taxonomy, MyDefinition = definition, MyPresentationBO = presentation
                };
                parent.Children.Add(item);
                SetNodeAttributes(element, item);
                AddPresentationChildren(taxonomy, presentation.Children, item, definition, token);
                item.IsNodeFilled = true;
            }
        }

        /// <summary>
        /// One table node per "all" hypercube of a report, opened through the filter of its axes.
        /// </summary>
        private void AddTableNode(PresentationBO presentation, TreeViewItem node, CancellationToken token, string name, ElementBO elHypercube, HyperCubeBO hyperCube, DefinitionLinkBO definition, string href)
        {
            if (token.IsCancellationRequested)
            {
                return;
            }
            PrepareHyperCubeForFiltering(token, hyperCube, definition, node.MyTaxonomy);
            var table = new TreeViewItem(name, href, true)
            {
                IsTable = true,
                IsSecondLevelTreeElement = true,
                IsBuiltByDefinitionBoundToPresentation = node.MyPresentationLinkBO != null,
                IsNodeWithDefinitionWithNoAxises = hyperCube.Dimensions == null || hyperCube.Dimensions.Count == 0,
                HasTypedDimension = hyperCube.Dimensions != null && hyperCube.Dimensions.Any(d => d.IsTyped),
                ShouldCheckExclusionsWhileAddingDomains = _exclusions.ContainsKey(hyperCube),
                MyTaxonomy = node.MyTaxonomy,
                MyDefinition = definition,
                MyHyperCube = hyperCube,
                MyPresentationBO = presentation,
                ElementInTaxonomy = elHypercube,
                HycElements = new List<HycElement> { hyperCube.HycPrimElement },
                ContextElement = hyperCube.ContextElement,
                Parent = node
            };
            node.Children.Add(table);
            table.Children.Add(CreateEmptyNodeForArrowToBeShown());
        }

        /// <summary>
        /// Adds a member node per domain of an axis under parent; members with child members get
        /// them at once, the others a placeholder for the next level.
        /// </summary>
        private void AddMembers(TreeViewItem parent, HycDimension dimension, List<HycDomain> domains, List<string> built, CancellationToken token)
        {
            var dimPair = FindByHref(dimension.Href);
            var typedDomain = dimension.IsTyped ? FindByHref(dimension.TypedDomainRef) : null;
            var path = new List<string>(built) { dimension.Href };
            foreach (var domain in domains ?? new List<HycDomain>())
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }
                var member = new TreeViewItem(domain.DisplayName, domain.Href, true)
                {
                    IsMember = true,
                    AxisName = dimPair?.Item1.Name,
                    AxisNamespace = GetPrefixByFullNmsp(dimPair?.Item2.TargetNamespace),
                    DimensionHref = dimension.Href,
                    AxisesHrefsAlreadyBuilt = path,
                    FilteredDimensions = parent.FilteredDimensions,
                    MyTaxonomy = parent.MyTaxonomy,
                    MyDefinition = parent.MyDefinition,
                    MyHyperCube = parent.MyHyperCube,
                    MyPresentationBO = parent.MyPresentationBO,
                    ContextElement = parent.MyHyperCube.ContextElement,
                    Parent = parent
                };
                if (domain.IsTyped)
                {
                    member.IsMemberTyped = true;
                    member.NameForInstance = domain.DisplayName;
                    member.NamespacePrefix = GetPrefixByFullNmsp(typedDomain?.Item2.TargetNamespace);
                    member.TypedDomainRef = typedDomain?.Item1.Name;
                    member.TypedDomainRefNmsp = member.NamespacePrefix;
                }
                else
                {
                    var memberPair = FindByHref(domain.Href);
                    string label = GetLabel(domain.Href, "", null);
                    member.Name = string.IsNullOrEmpty(label) ? domain.DisplayName : label;
                    member.NameForInstance = memberPair?.Item1.Name;
                    member.NamespacePrefix = GetPrefixByFullNmsp(memberPair?.Item2.TargetNamespace);
                    member.IsDefaultMember = IsDefaultMember(dimension, domain.Href);
                    if (IsExcluded(member))
                    {
                        continue;
                    }
                }
                parent.Children.Add(member);
                if (domain.ChildDomains != null && domain.ChildDomains.Count > 0)
                {
                    member.IsMemberParent = true;
                    AddMembers(member, dimension, domain.ChildDomains, built, token);
                    member.IsNodeFilled = true;
                }
                else
                {
                    member.Children.Add(CreateEmptyNodeForArrowToBeShown());
                }
            }
        }

        /// <summary>
        /// The rows of a table: its primary items in definition order, one row per presentation
        /// entry of the element (so a start-of-period entry gets its own row).
        /// </summary>
        private void AddRows(TreeViewItem parent, List<HycElement> elements, List<PresentationBO> allPresentations, CancellationToken token)
        {
            foreach (var el in (elements ?? new List<HycElement>()).Where(e => e != null).OrderBy(e => e.Order))
            {
                var presentations = allPresentations.Where(p => p.Href == el.Href).ToList();
                if (presentations.Count == 0)
                {
                    presentations.Add(null);
                }
                foreach (var presentation in presentations)
                {
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }
                    string name = "";
                    var element = GetElement(el.Href, ref name, true, presentation?.PreferredLabelRole, "");
                    var row = new TreeViewItem(string.IsNullOrEmpty(name) ? el.Id_Label : name, el.Href, true)
                    {
                        IsLineItem = true,
                        ContextElement = parent.MyHyperCube.ContextElement,
                        FilteredDimensions = parent.FilteredDimensions,
                        AxisesHrefsAlreadyBuilt = parent.AxisesHrefsAlreadyBuilt,
                        HycElements = el.Children,
                        MyTaxonomy = parent.MyTaxonomy,
                        MyDefinition = parent.MyDefinition,
                        MyHyperCube = parent.MyHyperCube,
                        MyPresentationBO = presentation,
                        Parent = parent
                    };
                    parent.Children.Add(row);
                    SetNodeAttributes(element, row);
                    AddRows(row, el.Children, allPresentations, token);
                    row.IsNodeFilled = true;
                }
            }
        }

        /// <summary>
        /// Takes the element's name, type, period and preferred label into the node; a
        /// non-abstract node gets the report date of its label and its fact in Facts.
        /// </summary>
        private void SetNodeAttributes(ElementBO element, TreeViewItem item)
        {
            item.ElementInTaxonomy = element;
            if (element == null)
            {
                return;
            }
            SetFactNameAttributes(element, item.Fact);
            SetFactAttributes(element, item.Fact);
            if (item.MyPresentationBO != null)
            {
                item.PreferredLabelRole = item.MyPresentationBO.PreferredLabelRole;
            }
            item.IsAbstract = element.IsAbstract;
            if (item.IsAbstract)
            {
                return;
            }
            if (item.PeriodType == XsdPeriodType.Instant)
            {
                item.ReportDate = item.PreferredLabelRole == START_LABEL ? PrevReportDate : ReportDate;
            }
            string key;
            if (item.Parent == null)
            {
                // A node not yet hung in the tree has no axes: its key is AxisMemberId's form
                // without them.
                item.Fact.KeyPathWithoutDate = item.NamespacePrefix + "_" + item.NameForInstance;
                item.Fact.KeyPath = key = item.Fact.KeyPathWithoutDate
                    + (item.ReportDate.HasValue ? TreeViewItem.DELIMITER_BETWEEN_NMSP_AND_NAME + item.ReportDate.Value.ToString("ddMMyyyy") : "");
            }
            else
            {
                key = item.AxisMemberId;
            }
            FactValue fact;
            if (Facts.TryGetValue(key, out fact))
            {
                item.Fact = fact;
                return;
            }
            Facts.Add(key, item.Fact);
            CheckIfFactValueObjectExist(item.Fact);
            foreach (var period in Package?.ContextPeriods ?? new ObservableCollection<ContextPeriod>())
            {
                AddFactValueObjectForPastPeriod(period, item.Fact);
            }
        }

        public void SetFactNameAttributes(ElementBO element, FactValue fact)
        {
            XsdBO xsd;
            _xsdOfElement.TryGetValue(element, out xsd);
            fact.NamespacePrefix = GetPrefixByFullNmsp(xsd?.TargetNamespace);
            fact.NameForInstance = element.Name;
        }

        public void SetFactAttributes(ElementBO element, FactValue fact)
        {
            fact.ElType = element.Type;
            fact.ElType_str = element.Type.ToString();
            fact.PeriodType = element.PeriodType;
            fact.Nillable = element.IsNillable;
            fact.Pattern = element.Pattern;
            fact.EnumItems = GetEnumItems(element);
        }

        /// <summary>
        /// The values of an extensible enumeration: the members below its domain in its link role,
        /// by the QName that the instance holds, with their labels. Null for other elements.
        /// </summary>
        private Dictionary<string, string> GetEnumItems(ElementBO element)
        {
            Tuple<ElementBO, XsdBO> domain;
            if (element.EnumDomain == null || !_elementsByQName.TryGetValue(element.EnumDomain, out domain))
            {
                return null;
            }
            var cubes = TaxonomyAndAllImportsWithDefinitionsOnly.SelectMany(t => t.DefLink).SelectMany(l => l.DefintionLinks)
                .Where(d => d.ExtendedLinkRole == element.EnumLinkrole).SelectMany(d => d.HyperCubes).ToList();
            var found = cubes.SelectMany(h => h.Dimensions).Select(d => FindDomain(d.Domains, domain.Item2.XsdName + "#" + domain.Item1.Id)).FirstOrDefault(d => d != null);
            // The reader gives a role of domain-member arcs alone as a cube, defined on no element,
            // whose axes are the arcs' targets.
            var members = found != null ? DomainHrefs(found.ChildDomains) : cubes.Where(h => h.HypercubeDefinedOn == null).SelectMany(h => h.Dimensions).Select(d => d.Href);
            var items = new Dictionary<string, string>();
            foreach (string href in members)
            {
                var member = FindByHref(href);
                if (member != null)
                {
                    items[GetPrefixByFullNmsp(member.Item2.TargetNamespace) + ":" + member.Item1.Name] = GetLabel(href, "", null);
                }
            }
            return items;
        }

        /// <summary>
        /// A custom type is taken as numeric when the instance reports the element with a unit
        /// (monetary for a currency), else as a string.
        /// </summary>
        public void TryToFindNumericOrNonNumericType(FactValue fact)
        {
            string nmsp = GetFullNmspByPrefix(fact.NamespacePrefix);
            var reported = Package?.XBRLInstance?.Facts.FirstOrDefault(f => f.Metric.Namespace == nmsp && f.ElementName == fact.NameForInstance);
            if (reported?.Unit == null)
            {
                fact.ElType = XsdType.StringItemType;
            }
            else
            {
                fact.ElType = reported.Unit.Measure.StartsWith("iso4217:") ? XsdType.MonetaryItemType : XsdType.DecimalItemType;
            }
        }

        /// <summary>
        /// Gives the fact its value holders for the current period and, when the package has it,
        /// the additional period, sharing a holder already there for the same key.
        /// </summary>
        public void CheckIfFactValueObjectExist(FactValue fact)
        {
            if (Package == null)
            {
                return;
            }
            fact.Value = LinkValue(fact, Package.CurrentContextPeriod, false, "");
            if (Package.IsAdditionalPeriodNeeded && Package.CurrentAdditionalContextPeriod != null)
            {
                fact.AdditionalValue = LinkValue(fact, Package.CurrentAdditionalContextPeriod, true, "");
            }
        }

        public void AddFactValueObjectForPastPeriod(ContextPeriod period, FactValue fact)
        {
            if (!fact.PastValues.ContainsKey(period.Name))
            {
                fact.PastValues.Add(period.Name, LinkValue(fact, period, false, period.Name));
            }
        }

        public void AddFactsForPastPeriod(ContextPeriod period)
        {
            foreach (var fact in Facts.Values)
            {
                AddFactValueObjectForPastPeriod(period, fact);
            }
        }

        /// <summary>
        /// Detaches the fact from the holder of a period; a holder left without facts is dropped.
        /// </summary>
        public void DeleteFactValueObject(ValueClass value, FactValue fact, string periodName)
        {
            value.RemoveParent(fact, periodName);
            if (!value.HasParents)
            {
                FactValueObjects.Remove(value.Key);
            }
        }

        private ValueClass LinkValue(FactValue fact, ContextPeriod period, bool isAdditional, string periodName)
        {
            DateTime? start;
            DateTime? end = null;
            if (fact.PeriodType == XsdPeriodType.Instant)
            {
                start = fact.IsForStartOfPeriod(Package) ? period.StartDate.AddDays(-1) : period.EndDate;
            }
            else
            {
                start = period.StartDate;
                end = period.EndDate;
            }
            string key = ValueClass.GetKey(fact.KeyPathWithoutDate, start, end);
            ValueClass value;
            if (!FactValueObjects.TryGetValue(key, out value))
            {
                value = new ValueClass(fact.ElType, fact.Pattern) { Key = key };
                FactValueObjects.Add(key, value);
            }
            value.AddParent(fact, isAdditional, periodName);
            return value;
        }

        /// <summary>
        /// Readies a hypercube for its filter and tables: its dimensions' elements, the
        /// hypercubes their target roles name and, with several hypercubes, the exclusions.
        /// taxonomy may be null: the one holding the definition is found.
        /// </summary>
        public void PrepareHyperCubeForFiltering(CancellationToken token, HyperCubeBO hyperCube, DefinitionLinkBO definition, XsdBO taxonomy)
        {
            taxonomy = taxonomy ?? TaxonomyAndAllImportsWithDefinitionsOnly.FirstOrDefault(t => t.DefLink.Any(l => l.DefintionLinks.Contains(definition)));
            if (definition.HyperCubes.Count > 1)
            {
                SetHyperCubeOfExclusions(definition);
            }
            FillHyperCubeRefsOfDimensions(taxonomy, hyperCube);
            foreach (var dim in hyperCube.Dimensions ?? new List<HycDimension>())
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }
                var pair = FindByHref(dim.Href);
                dim.Element = pair?.Item1;
                dim.XSD_OfElement = pair?.Item2;
            }
        }

        private void SetHyperCubeOfExclusions(DefinitionLinkBO definition)
        {
            var notAll = definition.HyperCubes.Where(h => h.ArcRole == ArcRole.NotAll).ToList();
            foreach (var hc in GetHyperCubesAll(definition))
            {
                _exclusions[hc] = notAll.Where(h => h.HypercubeDefinedOnHref == hc.HypercubeDefinedOnHref).ToList();
            }
        }

        /// <summary>
        /// Resolves a typed dimension's domain element ("schema.xsd#id") and readies the list of
        /// its values.
        /// </summary>
        private void SetTypedDomainRef(DefinitionLinkBO definition, HycDimension dim)
        {
            var pair = FindByHref(dim.Href);
            dim.Element = pair?.Item1;
            dim.XSD_OfElement = pair?.Item2;
            string typedRef = pair?.Item1.TypedDomainRef ?? "";
            dim.TypedDomainRef = typedRef.StartsWith("#") ? pair.Item2.XsdName + typedRef : typedRef;
            dim.TypedDomainRefNmsp = FindByHref(dim.TypedDomainRef)?.Item2.TargetNamespace;
            dim.Domains = dim.Domains ?? new List<HycDomain>();
        }

        /// <summary>
        /// A member is cut out when a notAll hypercube of its table has each of its dimensions on
        /// the member's path with a member of its domain.
        /// </summary>
        private bool IsExcluded(TreeViewItem member)
        {
            List<HyperCubeBO> exclusions;
            if (!_exclusions.TryGetValue(member.MyHyperCube, out exclusions))
            {
                return false;
            }
            var path = new Dictionary<string, string>();
            for (var node = member; node != null && node.IsMember; node = node.Parent)
            {
                if (!path.ContainsKey(node.DimensionHref))
                {
                    path.Add(node.DimensionHref, node.Href);
                }
            }
            return exclusions.Any(x => x.Dimensions.All(d => path.ContainsKey(d.Href) && FindDomain(d.Domains, path[d.Href]) != null));
        }

        /// <summary>
        /// The explicit and typed members of the context (the scenario's, else the segment's).
        /// </summary>
        private static List<Tuple<string, string, bool>> GetContextMembers(Context context, out bool inScenario)
        {
            MemberContainer container = context.Scenario;
            inScenario = container != null && (container.ExplicitMembers.Count > 0 || container.TypedMembers.Count > 0);
            if (!inScenario)
            {
                container = context.Entity?.Segment;
            }
            var members = new List<Tuple<string, string, bool>>();
            if (container != null)
            {
                members.AddRange(container.ExplicitMembers.Select(m => Tuple.Create(m.Dimension.Namespace + ":" + LocalName(m.Dimension.Name), m.Value.Namespace + ":" + LocalName(m.Value.Name), false)));
                members.AddRange(container.TypedMembers.Select(m => Tuple.Create(m.Dimension.Namespace + ":" + LocalName(m.Dimension.Name), m.Value, true)));
            }
            return members;
        }

        /// <summary>
        /// "p:name" gives "name".
        /// </summary>
        internal static string LocalName(string name)
        {
            return name.Substring(name.IndexOf(':') + 1);
        }

        /// <summary>
        /// "namespace:name" of a dimension's element.
        /// </summary>
        private string GetDimensionName(HycDimension dim)
        {
            var pair = FindByHref(dim.Href);
            return pair == null ? null : pair.Item2.TargetNamespace + ":" + pair.Item1.Name;
        }

        private string GetHrefByName(string nmspAndName)
        {
            Tuple<ElementBO, XsdBO> pair;
            return _elementsByQName.TryGetValue(nmspAndName, out pair) ? pair.Item2.XsdName + "#" + pair.Item1.Id : null;
        }

        /// <summary>
        /// Whether a context fits a hypercube: each of its members belongs to a dimension of the
        /// cube (an explicit one to its domain), and each dimension it leaves out has a default.
        /// </summary>
        private bool CheckDimensions(List<HycDimension> dimensions, Context context)
        {
            bool inScenario;
            var members = GetContextMembers(context, out inScenario);
            foreach (var member in members)
            {
                var dim = dimensions.FirstOrDefault(d => GetDimensionName(d) == member.Item1);
                if (dim == null || member.Item3 != (dim.IsTyped || !string.IsNullOrEmpty(dim.Element?.TypedDomainRef)))
                {
                    return false;
                }
                var domains = dim.Domains != null && dim.Domains.Count > 0 ? dim.Domains
                    : dim.HyperCubeRef?.Dimensions.FirstOrDefault(d => d.Dimension_Label == dim.Dimension_Label)?.Domains;
                if (!member.Item3 && domains != null && domains.Count > 0 && FindDomain(domains, GetHrefByName(member.Item2)) == null)
                {
                    return false;
                }
            }
            return dimensions.All(d => members.Any(m => m.Item1 == GetDimensionName(d)) || CheckIfDimensionHasDefaultMember(d));
        }

        /// <summary>
        /// Looks the fact up in the "all" hypercubes for the start and the end of the period (an
        /// instant element) or for the period (a duration element).
        /// </summary>
        private void SearchInDefinition(Fact fact, Context context, bool isTyped, List<string> typedNodeId, out bool existInPresentationOrInDefinition,
            out bool existForBegin, out bool existForEnd, out bool existForPeriod, ref bool defaultDomainInContext)
        {
            XsdBO xsd;
            var element = GetElement(fact.Metric.Namespace, fact.ElementName, out xsd);
            bool isInstant = element == null || element.PeriodType == XsdPeriodType.Instant;
            bool inEnd;
            var hcEnd = SearchInDefinitionForLabel(fact, context, isTyped, typedNodeId, out inEnd, false);
            bool inBegin = false;
            HyperCubeBO hcBegin = null;
            if (isInstant)
            {
                var beginNodeIds = new List<string>();
                hcBegin = SearchInDefinitionForLabel(fact, context, isTyped, beginNodeIds, out inBegin, true);
                typedNodeId?.AddRange(beginNodeIds.Except(typedNodeId).ToList());
            }
            existForBegin = hcBegin != null;
            existForEnd = isInstant && hcEnd != null;
            existForPeriod = !isInstant && hcEnd != null;
            existInPresentationOrInDefinition = inBegin || inEnd;

            var hc = hcEnd ?? hcBegin;
            bool inScenario;
            if (hc != null && GetContextMembers(context, out inScenario).Any(m => !m.Item3
                && hc.Dimensions.Any(d => GetDimensionName(d) == m.Item1 && IsDefaultMember(d, GetHrefByName(m.Item2)))))
            {
                defaultDomainInContext = true;
            }
        }

        /// <summary>
        /// The "namespace:name" of the primary items of a hypercube.
        /// </summary>
        private HashSet<string> GetPrimaryItems(HyperCubeBO hc)
        {
            var names = new HashSet<string>();
            var stack = new Stack<HycElement>(new[] { hc?.HycPrimElement }.Where(e => e != null));
            while (stack.Count > 0)
            {
                var el = stack.Pop();
                SetElementToTaxonomyObject(el);
                names.Add(GetFullNmspAndNameForTaxObj(el));
                (el.Children ?? new List<HycElement>()).ForEach(stack.Push);
            }
            return names;
        }

        private IEnumerable<Fact> GetReportedFacts(HyperCubeBO hc)
        {
            var primary = hc == null ? null : GetPrimaryItems(hc);
            return (Package?.XBRLInstance?.Facts ?? new List<Fact>()).Where(f => !string.IsNullOrEmpty(f.Value) && (primary == null || primary.Contains(GetNmspAndNameOfFact(f))));
        }

        /// <summary>
        /// Selects in each axis of a filter only the members that the instance's facts of the
        /// hypercube report.
        /// </summary>
        public void SetFilterByData(ObservableCollection<Axis> axises, HyperCubeBO hc)
        {
            var facts = GetReportedFacts(hc).ToList();
            foreach (var axis in axises)
            {
                string dimName = GetDimensionName(axis.Dimension);
                bool inScenario;
                var ids = new HashSet<string>(facts.SelectMany(f => GetContextMembers(f.Context, out inScenario))
                    .Where(m => m.Item1 == dimName)
                    .Select(m => m.Item3 ? m.Item2 : FindByHref(GetHrefByName(m.Item2))?.Item1.Id));
                SelectMembers(axis.Members, ids);
            }
        }

        private static void SelectMembers(ObservableCollection<AxisMember> members, HashSet<string> ids)
        {
            foreach (var member in members)
            {
                member.IsSelected = ids.Contains(member.Id);
                SelectMembers(member.Members, ids);
            }
        }

        /// <summary>
        /// Whether the instance holds a filled fact (of the hypercube, when given) with the typed
        /// member memberId of the dimension.
        /// </summary>
        public bool ExistFactsOfRemoveTypedMember(HycDimension dimension, string memberId, HyperCubeBO hc = null)
        {
            string dimName = GetDimensionName(dimension);
            bool inScenario;
            return GetReportedFacts(hc).Any(f => GetContextMembers(f.Context, out inScenario).Any(m => m.Item3 && m.Item1 == dimName && m.Item2 == memberId));
        }

        /// <summary>
        /// Whether another "all" hypercube has the dimension and would keep none of its members
        /// with only the selected members of this filter.
        /// </summary>
        public bool OtherDefinitionsHaveThisAxisAndWillBeEmptyAfterFiltering(HyperCubeBO hc, HycDimension dimension, ObservableCollection<AxisMember> members)
        {
            var selected = new HashSet<string>();
            CollectSelected(members, selected);
            return TaxonomyAndAllImportsWithDefinitionsOnly.SelectMany(t => t.DefLink).SelectMany(l => l.DefintionLinks).SelectMany(GetHyperCubesAll)
                .Where(h => h != hc).SelectMany(h => h.Dimensions).Where(d => d.Href == dimension.Href && !d.IsTyped && d.Domains != null && d.Domains.Count > 0)
                .Any(d => !DomainHrefs(d.Domains).Any(href => selected.Contains(FindByHref(href)?.Item1.Id)));
        }

        private static void CollectSelected(IEnumerable<AxisMember> members, HashSet<string> selected)
        {
            foreach (var member in members)
            {
                if (member.IsSelected)
                {
                    selected.Add(member.Id);
                }
                CollectSelected(member.Members, selected);
            }
        }

        private static IEnumerable<string> DomainHrefs(List<HycDomain> domains)
        {
            return (domains ?? new List<HycDomain>()).SelectMany(d => new[] { d.Href }.Concat(DomainHrefs(d.ChildDomains)));
        }

        /// <summary>
        /// Applies the typed members deleted and renamed in the open-dimensions editor to the
        /// dimensions of the definitions and of the package.
        /// </summary>
        public void ModifyTypedDomainsInDefinition(List<HycDimension> deleted, List<HycDimension> changed, List<HycDimension> openedDimensions)
        {
            var dims = TaxonomyAndAllImportsWithDefinitionsOnly.SelectMany(t => t.DefLink).SelectMany(l => l.DefintionLinks).SelectMany(GetHyperCubesAll)
                .SelectMany(h => h.Dimensions).Concat(openedDimensions ?? new List<HycDimension>()).Where(d => d.Domains != null).Distinct().ToList();
            foreach (var del in deleted ?? new List<HycDimension>())
            {
                foreach (var dim in dims.Where(d => d.Href == del.Href))
                {
                    dim.Domains.RemoveAll(d => del.Domains.Any(x => x.Domain_Label == d.DisplayName || x.DisplayName == d.DisplayName));
                }
            }
            foreach (var change in changed ?? new List<HycDimension>())
            {
                foreach (var domain in dims.Where(d => d.Href == change.Href).SelectMany(d => d.Domains))
                {
                    var renamed = change.Domains.LastOrDefault(x => x.OldName == domain.DisplayName);
                    if (renamed != null)
                    {
                        domain.DisplayName = renamed.DisplayName;
                    }
                }
            }
        }

        /// <summary>
        /// The reports (first-level nodes) that hold filled facts of the instance.
        /// </summary>
        public List<TreeViewItem> GetFactValuesReportsForExport()
        {
            var reported = new HashSet<string>(GetReportedFacts(null).Select(GetNmspAndNameOfFact));
            return (TreeViewItems ?? new ObservableCollection<TreeViewItem>()).Where(report =>
            {
                if (report.MyDefinition != null)
                {
                    return GetHyperCubesAll(report.MyDefinition).Any(hc => GetPrimaryItems(hc).Overlaps(reported));
                }
                var all = new List<PresentationBO>();
                GetAllElementsOfPresentation(report.MyPresentationLinkBO?.Presentations, all);
                return all.Any(p => reported.Contains(GetNmspAndNameForTaxObj(p)));
            }).ToList();
        }

        /// <summary>
        /// The instance facts of the rows built under item.
        /// </summary>
        public List<Fact> GetFactsOfReport(TreeViewItem item)
        {
            var facts = new List<Fact>();
            foreach (var child in item.Children.Where(c => !c.IsEmptyTemporaryItem))
            {
                facts.AddRange(child.Fact.AllValues.Values.Select(v => v.FactFromInstance).Where(f => f != null));
                facts.AddRange(GetFactsOfReport(child));
            }
            return facts.Distinct().ToList();
        }

        /// <summary>
        /// Sets decimals (or precision) of the numeric facts, clearing the other attribute.
        /// </summary>
        public void SetDecimalOrPrecisionToFacts(List<Fact> facts, bool isDecimal, string value)
        {
            foreach (var fact in facts.Where(f => f.Unit != null))
            {
                fact.Decimals = isDecimal ? value : null;
                fact.Precision = isDecimal ? null : value;
            }
        }

        /// <summary>
        /// The number of levels of the branch (the node counts as one), loading the nodes not
        /// yet built and unloading them again, as the export walks it.
        /// </summary>
        public int GetMaxLengthOfBranch(TreeViewItem node, CancellationToken token)
        {
            if (token.IsCancellationRequested)
            {
                return 0;
            }
            bool wasFilled = node.IsNodeFilled;
            if (!wasFilled)
            {
                node.ReLoadChildrenNode(this, token);
            }
            int max = node.Children.Where(c => !c.IsEmptyTemporaryItem).ToList().Select(c => GetMaxLengthOfBranch(c, token)).DefaultIfEmpty(0).Max();
            if (!wasFilled)
            {
                node.UnLoadChildrenNode();
            }
            return max + 1;
        }
    }
}
