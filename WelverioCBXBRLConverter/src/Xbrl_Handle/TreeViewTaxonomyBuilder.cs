/*
 * Builds the top-level nodes of a taxonomy tree view from definition and presentation links, fills
 * a node's children when it is expanded, and checks whether an XBRL fact's element and context fit
 * the taxonomy. First-level nodes are created with a placeholder child so the expander arrow shows
 * before FillPresentationNode adds real children. Fact checks first classify the context. Facts
 * without dimensions are looked up in three cached sets of "namespace:name" keys, one each for
 * begin, end and period. These sets are built on first use by
 * BuidListsOfFactsWithEmptyScenarioOrSegment. Dimensional facts are matched against the "all"
 * hypercubes of the definition links.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Diwen.Xbrl;
using TaxonomyReaderApp;
using Welverio.CB.XBRL_Converter.Model;
using TaxonomyReader;
using log4net;

using System.Windows.Forms;

namespace Welverio.CB.XBRL_Converter.Xbrl_Handle
{
    public partial class TreeViewTaxonomyBuilder : ViewModelBase
    {
        /// <summary>
        /// Adds one first-level node for each definition link role that has at least one "all"
        /// hypercube and no presentation link with the same extended link role. Roles that have a
        /// presentation get their node from CreateTreeByPresentations instead. While walking the
        /// hypercubes it marks typed dimensions and makes them share one object per Href through
        /// Package.OpenedDimensions.
        /// </summary>
        private void CreateTreeByDefinitions(ObservableCollection<TreeViewItem> treeViewItems)
        {

            foreach (var tax in this.TaxonomyAndAllImportsWithDefinitionsOnly)
            {
                if (tax.DefLink != null && tax.DefLink.Count > 0)
                {
                    foreach (var dl in tax.DefLink)
                    {
                        foreach (var def in dl.DefintionLinks)
                        {

                            var hyperCubeAll = GetHyperCubesAll(def);
                            if (hyperCubeAll == null || hyperCubeAll.Count == 0) continue;
                            // Nodes are de-duplicated by extended link role, so when several
                            // imported taxonomies define the same role, only the first one seen
                            // gets a node and its dimensions processed.
                            var firstNode = treeViewItems.FirstOrDefault(n => n.MyDefinition != null && n.MyDefinition.ExtendedLinkRole == def.ExtendedLinkRole);
                            if (firstNode != null) continue;


                            foreach (var hc in hyperCubeAll)
                            {

                                // An index loop is used so the entry at position i can be replaced
                                // in place by the shared instance.
                                for (int i = 0; i < hc.Dimensions.Count; i++)
                                {
                                    var dim = hc.Dimensions[i];
                                    string name = "";
                                    // Resolves the dimension's element; only typed dimensions
                                    // (those with a TypedDomainRef) go further, and explicit
                                    // dimensions are left as they are.
                                    var dimEl = GetElement(dim.Href, ref name, false, "", dim.Initial_Dimension_Href, tax.ActualSchemaPath);
                                    if (string.IsNullOrEmpty(dimEl.TypedDomainRef)) continue;
                                    dim.IsTyped = true;
                                    // The first hypercube that meets a typed dimension Href sets
                                    // its typed domain ref and registers it. Later hypercubes with
                                    // the same Href get that registered object in place of their
                                    // own, so all of them share one dimension instance and any
                                    // state set on it.
                                    var dim2 = Package.OpenedDimensions.FirstOrDefault(d => d.Href == dim.Href);
                                    if (dim2 != null)
                                    {
                                        hc.Dimensions[i] = dim2;
                                    }
                                    else
                                    {
                                        SetTypedDomainRef(def, dim);
                                        Package.OpenedDimensions.Add(dim);
                                    }
                                }

                            }

                            // Definition-only roles are always shown as abstract first-level
                            // nodes.
                            bool isAbstract = true;
                            var hasPresentation = CheckIfDefinitionHasPresentation(tax, def);
                            if (!hasPresentation)
                            {
                                // The role's label is used as the node text; when no label is
                                // found the role Href is shown instead.
                                string label = GetLabelRoleName(tax, def.Href, "", "");
                                TreeViewItem tree2 = new TreeViewItem(string.IsNullOrEmpty(label) ? def.Href : label, def.Href)
                                {
                                    IsFirstLevelTreeElement = true,
                                    MyTaxonomy = tax,
                                    MyDefinition = def,
                                    IsAbstract = isAbstract
                                };

                                treeViewItems.Add(tree2);
                                // The placeholder child lets the tree show an expand arrow before
                                // the node's real children are loaded.
                                tree2.Children.Add(new TreeViewItem("") { IsEmptyTemporaryItem = true, IsAbstract = isAbstract });
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Returns the first hypercube with the "all" arc role, or null when the definition is null
        /// or has none.
        /// </summary>
        public static HyperCubeBO GetHyperCubeAll(DefinitionLinkBO definition)
        {
            return definition?.HyperCubes.FirstOrDefault(h => h.ArcRole == ArcRole.All);
        }
        public static HyperCubeBO GetFirstHyperCubeAll(DefinitionLinkBO definition)
        {
            return definition?.HyperCubes.FirstOrDefault(h => h.ArcRole == ArcRole.All);
        }
        /// <summary>
        /// Collects every "all" hypercube into a new list. A null definition gives an empty list,
        /// so the result is never null and callers only need to test Count.
        /// </summary>
        public static List<HyperCubeBO> GetHyperCubesAll(DefinitionLinkBO definition)
        {
            return definition?.HyperCubes.Where(h => h.ArcRole == ArcRole.All).ToList() ?? new List<HyperCubeBO>();
        }
        /// <summary>
        /// Overload for callers that need only the yes/no answer and not the matching presentation
        /// link.
        /// </summary>
        public static bool CheckIfDefinitionHasPresentation(XsdBO taxonomy, DefinitionLinkBO def)
        {
            PresentationLinkBO presentation = null;
            return CheckIfDefinitionHasPresentation(taxonomy, def, ref presentation);
        }

        /// <summary>
        /// Scans each presentation linkbase of the taxonomy for a link with the same extended link
        /// role as the definition and returns true on the first match, with presentation set to it.
        /// The out value is overwritten by each linkbase checked, so a miss leaves it null. If
        /// PresLink is empty, the loop does not run and the value passed in is kept.
        /// </summary>
        public static bool CheckIfDefinitionHasPresentation(XsdBO taxonomy, DefinitionLinkBO def, ref PresentationLinkBO presentation)
        {
            foreach (var presBo in taxonomy.PresLink)
            {
                presentation = presBo.PresentationLinks.FirstOrDefault(p => p.ExtendedLinkRole == def.ExtendedLinkRole);
                if (presentation != null) return true;
            }
            return false;
        }
        /// <summary>
        /// Overload that discards the matching definition link.
        /// </summary>
        public static bool CheckIfPresentationHasDefinition(XsdBO taxonomy, PresentationLinkBO pres)
        {
            DefinitionLinkBO defResLink = null;
            return CheckIfPresentationHasDefinition(taxonomy, pres, ref defResLink);
        }

        /// <summary>
        /// Mirror of the presentation check: finds the first definition link whose extended link
        /// role equals the presentation's and reports it through defResLink.
        /// </summary>
        public static bool CheckIfPresentationHasDefinition(XsdBO taxonomy, PresentationLinkBO pres, ref DefinitionLinkBO defResLink)
        {
            foreach (var defResLinkBo in taxonomy.DefLink)
            {
                defResLink = defResLinkBo.DefintionLinks.FirstOrDefault(d => d.ExtendedLinkRole == pres.ExtendedLinkRole);
                if (defResLink != null) return true;
            }
            return false;
        }

        /// <summary>
        /// Resolves HyperCubeRef from TargetRoleRef for dimensions that have a target role but no
        /// ref yet. Null dimensions and refs that are already set are skipped, so repeated calls on
        /// the same hypercube do no extra work.
        /// </summary>
        private static void FillHyperCubeRefsOfDimensions(XsdBO taxonomy, HyperCubeBO hcAll)
        {
            foreach (var dim in hcAll.Dimensions)
            {
                if (dim != null && !string.IsNullOrEmpty(dim.TargetRoleRef) && dim.HyperCubeRef == null)
                {
                    dim.HyperCubeRef = GetHyperCubeRef(taxonomy, dim.TargetRoleRef);
                }
            }
        }

        /// <summary>
        /// Adds one first-level node per presentation link role not already present, de-duplicated
        /// by extended link role. It attaches the definition link of the same role from the same
        /// taxonomy, or null if none. That definition decides later whether FillPresentationNode
        /// builds table nodes or a plain element list.
        /// </summary>
        private void CreateTreeByPresentations(ObservableCollection<TreeViewItem> treeViewItems, List<XsdBO> additionalTaxonomies)
        {
            foreach (var tax in this.TaxonomyAndAllImportsWithPresentationsOnly)
            {
                if (tax.PresLink == null) return;
                foreach (var preslink in tax.PresLink)
                {
                    foreach (var presLink in preslink.PresentationLinks)
                    {
                        var node = treeViewItems.FirstOrDefault(n => n.MyPresentationLinkBO != null && n.MyPresentationLinkBO.ExtendedLinkRole == presLink.ExtendedLinkRole);
                        if (node != null) continue;
                        string label = GetLabelRoleName(tax, presLink.Href, "", "");
                        var rootWithPresentation = new TreeViewItem(string.IsNullOrEmpty(label) ? presLink.Href : label, presLink.Href) { IsFirstLevelTreeElement = true, MyTaxonomy = tax, MyPresentationLinkBO = presLink, IsAbstract = true };
                        DefinitionLinkBO condDef = null;
                        // The search stops at the first definition linkbase that holds a link with
                        // the same role.
                        foreach (var defLink in tax.DefLink)
                        {
                            condDef = defLink.DefintionLinks.FirstOrDefault(d => d.ExtendedLinkRole == presLink.ExtendedLinkRole);
                            if (condDef != null) break;
                        }
                        rootWithPresentation.MyDefinition = condDef;
                        treeViewItems.Add(rootWithPresentation);
                        // Placeholder child so the node can be expanded before
                        // FillPresentationNode runs.
                        rootWithPresentation.Children.Add(new TreeViewItem("") { IsEmptyTemporaryItem = true, IsAbstract = true });
                    }
                }
            }
        }

        /// <summary>
        /// Loads the children of a first-level node. When the node has a definition link, one table
        /// node is added per "all" hypercube, after exclusions and dimension target roles are
        /// resolved. Otherwise each top presentation element becomes a second-level child with its
        /// own placeholder. The node is marked filled only at the end, so a cancelled run leaves
        /// IsNodeFilled false.
        /// </summary>
        public void FillPresentationNode(TreeViewItem node, CancellationToken token)
        {
            var presentationLink = node.MyPresentationLinkBO;
            var taxnomy = node.MyTaxonomy;
            var defLink = node.MyDefinition;
            if (defLink != null)
            {
                // Exclusion hypercubes are only handled when the link has more than one hypercube,
                // for example an "all" and a "notAll" cube together.
                if (defLink.HyperCubes.Count > 1)
                    SetHyperCubeOfExclusions(defLink);
                // Dimension target roles are resolved for every "all" hypercube before any table
                // node is built, so AddTableNode sees the filled HyperCubeRef values.
                foreach (var hcAll in GetHyperCubesAll(defLink))
                {
                    FillHyperCubeRefsOfDimensions(taxnomy, hcAll);
                }
            }
            if (defLink != null)
            {
                foreach (var hcAll in GetHyperCubesAll(defLink))
                {
                    string name = "";
                    // The element the hypercube is defined on supplies the table label through
                    // name; Hypercube_Label is the fallback when that name is empty.
                    var elHypercube = GetElement(hcAll.HypercubeDefinedOnHref, ref name, true, "", "");
                    PresentationBO pr = null;
                    if (presentationLink != null && presentationLink.Presentations != null)
                    {
                        // Only the first presentation root is passed on, and it is null when the
                        // role has no presentation link.
                        pr = presentationLink.Presentations.FirstOrDefault();
                    }
                    AddTableNode(pr, node, token, string.IsNullOrEmpty(name) ? hcAll.Hypercube_Label : name, elHypercube, hcAll, defLink, hcAll.Hypercube_Href);

                }
            }
            else if (presentationLink != null)
            {
                foreach (var presEl in presentationLink.Presentations)
                {
                    // Cancellation is checked once per presentation element, and only in this
                    // branch. Children added before the check stay in the node.
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }
                    string name = "";
                    var el = GetElement(presEl.Href, ref name, true, presEl.PreferredLabelRole, presEl.Element_Href_Schema_Path);
                    var treeViewItem = new TreeViewItem(string.IsNullOrEmpty(name) ? presEl.Element_Label : name, true) { IsSecondLevelTreeElement = true, MyTaxonomy = taxnomy, MyDefinition = defLink, MyPresentationBO = presEl };
                    SetNodeAttributes(el, treeViewItem);
                    node.Children.Add(treeViewItem);
                    treeViewItem.Parent = node;
                    // Each second-level child gets a placeholder so it can be expanded and filled
                    // later.
                    treeViewItem.Children.Add(CreateEmptyNodeForArrowToBeShown());
                }
            }
            node.IsNodeFilled = true;
        }



        /// <summary>
        /// Creates the placeholder child that makes the tree show an expand arrow for a node whose
        /// children are not loaded yet.
        /// </summary>
        public static TreeViewItem CreateEmptyNodeForArrowToBeShown()
        {
            return new TreeViewItem("") { IsEmptyTemporaryItem = true, IsAbstract = true };
        }

        /// <summary>
        /// Convenience overload of CheckExistanceInTree that drops the existInPrOrDef flag.
        /// </summary>
        public bool CheckExistanceInTreeWithoutFlag(Fact fact, List<string> typedNodeId, TaxonomyReader.ContextElement contextElement, bool isOurXbrl, bool checkRole, bool forBegin)
        {
            bool foundInPr;
            return CheckExistanceInTree(fact, typedNodeId, contextElement,
                isOurXbrl, checkRole, forBegin, out foundInPr);
        }

        /// <summary>
        /// Decides whether a fact can be placed in the taxonomy. A context counts as dimensional if
        /// its scenario has explicit or typed members, or, failing that, if its entity segment has
        /// them. The context is typed if the branch that matched has typed members. Example: a
        /// scenario with zero members and a segment with one explicit member is dimensional and not
        /// typed. With checkRole set, forBegin picks between the begin and end sets.
        /// </summary>
        public bool CheckExistanceInTree(Fact fact, List<string> typedNodeId, TaxonomyReader.ContextElement contextElement, bool isOurXbrl, bool checkRole, bool forBegin, out bool existInPrOrDef)
        {
            existInPrOrDef = false;

            try
            {
                var context = fact.Context;
                bool isDimensionalContext = false;
                bool isTyped = false;
                if (context.Scenario == null && context.Entity != null && context.Entity.Segment == null)
                {
                    isDimensionalContext = false;
                }
                else
                {
                    if (context.Scenario != null && (context.Scenario.ExplicitMembers.Count > 0 || context.Scenario.TypedMembers.Count > 0))
                    {
                        isDimensionalContext = true;
                        if (context.Scenario.TypedMembers.Count > 0) isTyped = true;
                    }
                    else if (context.Entity != null && context.Entity.Segment != null && (context.Entity.Segment.ExplicitMembers.Count > 0 || context.Entity.Segment.TypedMembers.Count > 0))
                    {
                        isDimensionalContext = true;
                        if (context.Entity.Segment.TypedMembers.Count > 0) isTyped = true;
                    }
                }
                // For the caller's own XBRL, any non-typed context is accepted without a lookup.
                if (isOurXbrl && !isTyped)
                {
                    existInPrOrDef = true;
                    return true;
                }
                if (!isDimensionalContext)
                {
                    // The lookup sets are built once, on the first non-dimensional check.
                    BuidListsOfFactsWithEmptyScenarioOrSegment();
                    // The key joins the fact's metric namespace and element name with a colon; the
                    // cached sets are searched by this exact string.
                    var metr = fact.Metric.Namespace + ":" + fact.ElementName;
                    // With checkRole set, only the begin or end set is consulted, so a duration
                    // element, which is only ever in the period set, never matches here.
                    if (checkRole)
                    {
                        if (forBegin && _factsWithEmptyScenarioOrSegmentForBegin.Contains(metr))
                        {
                            existInPrOrDef = true;
                            return true;
                        }
                        if (!forBegin && _factsWithEmptyScenarioOrSegmentForEnd.Contains(metr))
                        {
                            existInPrOrDef = true;
                            return true;
                        }
                    }
                    else
                    {
                        if (_factsWithEmptyScenarioOrSegmentForBegin.Contains(metr) || _factsWithEmptyScenarioOrSegmentForEnd.Contains(metr) || _factsWithEmptyScenarioOrSegmentForPeriod.Contains(metr))
                        {
                            existInPrOrDef = true;
                            return true;
                        }
                    }
                }
                else
                {
                    // existInPrOrDef can come back true while the method still returns false. This
                    // happens when the element was found in a hypercube but the context's
                    // dimensions did not fit.
                    var hc = SearchInDefinitionForLabel(fact, context, isTyped, typedNodeId, out existInPrOrDef, forBegin);
                    if (hc != null)
                    {
                        contextElement = hc.ContextElement;
                        existInPrOrDef = true;
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged and the fact is reported as not found, with
                // existInPrOrDef left as it was set up to that point.
                Log.Logger.Log.Error("CheckExistanceInTree", ex);
            }
            return false;
        }

        /// <summary>
        /// Builds the definition-based sets and then the presentation data, each only once. A flag
        /// is set only after its build returns, so a build that throws is tried again on the next
        /// call.
        /// </summary>
        void BuidListsOfFactsWithEmptyScenarioOrSegment()
        {
            if (!_factsFromDefinitionsWithEmptyScenarioOrSegmentFilled)
            {
                CreateListOfFactsWhichCanBeWithoutSegmentAndScenarioButFromCubeFromTaxonomy();
                _factsFromDefinitionsWithEmptyScenarioOrSegmentFilled = true;
            }
            if (!_factsExistInPresentationsFilled)
            {
                GetPresentationFromImports();
                _factsExistInPresentationsFilled = true;
            }
        }

        /// <summary>
        /// Same classification as CheckExistanceInTree, but reports begin, end and period
        /// membership together. A context that has members in both its scenario and its segment is
        /// rejected up front: contextIsWrong is set and all flags stay false.
        /// </summary>
        public void CheckExistanceInTreeForAll(Fact fact, List<string> typedNodeId, bool isOurXbrl, out bool existForBegin, out bool existForEnd, out bool existForPeriod, out bool existInPresentationOrInDefinition
            , ref bool defaultDomainInContext, out bool contextIsWrong)
        {
            existForBegin = false;
            existForEnd = false;
            existForPeriod = false;

            existInPresentationOrInDefinition = false;

            contextIsWrong = false;
            if (fact.Context.Scenario != null && fact.Context.Entity != null && fact.Context.Entity.Segment != null
                && ((fact.Context.Scenario.ExplicitMembers?.Count > 0 || fact.Context.Scenario.TypedMembers?.Count > 0)
                && (fact.Context.Entity.Segment.ExplicitMembers?.Count > 0 || fact.Context.Entity.Segment.TypedMembers?.Count > 0)))
            {
                contextIsWrong = true;
                return;
            }

            try
            {
                var context = fact.Context;
                bool isDimensionalContext = false;
                bool isTyped = false;
                if (context.Scenario == null && context.Entity != null && context.Entity.Segment == null)
                {
                    isDimensionalContext = false;
                }
                else
                {
                    if (context.Scenario != null && (context.Scenario.ExplicitMembers.Count > 0 || context.Scenario.TypedMembers.Count > 0))
                    {
                        isDimensionalContext = true;
                        if (context.Scenario.TypedMembers.Count > 0) isTyped = true;
                    }
                    else if (context.Entity != null && context.Entity.Segment != null && (context.Entity.Segment.ExplicitMembers.Count > 0 || context.Entity.Segment.TypedMembers.Count > 0))
                    {
                        isDimensionalContext = true;
                        if (context.Entity.Segment.TypedMembers.Count > 0) isTyped = true;
                    }
                }

                // Unlike CheckExistanceInTree, there is no early return here, so the period flags
                // are still worked out for the caller's own XBRL.
                if (isOurXbrl && !isTyped)
                {
                    existInPresentationOrInDefinition = true;
                }

                // The three checks are independent; an instant element can be in both the begin
                // and end sets, and both flags are then set.
                if (!isDimensionalContext)
                {
                    BuidListsOfFactsWithEmptyScenarioOrSegment();
                    if (_factsWithEmptyScenarioOrSegmentForBegin.Contains(fact.Metric.Namespace + ":" + fact.ElementName))
                    {
                        existForBegin = true;
                        existInPresentationOrInDefinition = true;
                    }
                    if (_factsWithEmptyScenarioOrSegmentForEnd.Contains(fact.Metric.Namespace + ":" + fact.ElementName))
                    {
                        existForEnd = true;
                        existInPresentationOrInDefinition = true;
                    }
                    if (_factsWithEmptyScenarioOrSegmentForPeriod.Contains(fact.Metric.Namespace + ":" + fact.ElementName))
                    {
                        existForPeriod = true;
                        existInPresentationOrInDefinition = true;
                    }
                }
                else
                {
                    // Dimensional contexts are resolved against the definition links, with
                    // defaultDomainInContext passed through by ref.
                    SearchInDefinition(fact, context, isTyped, typedNodeId, out existInPresentationOrInDefinition, out existForBegin, out existForEnd, out existForPeriod, ref defaultDomainInContext);
                }
            }
            catch (Exception ex)
            {
                Log.Logger.Log.Error("CheckExistanceInTree", ex);
            }
        }

        /// <summary>
        /// Fills the three cached sets from every taxonomy that has definition links.
        /// </summary>
        private void CreateListOfFactsWhichCanBeWithoutSegmentAndScenarioButFromCubeFromTaxonomy()
        {
            foreach (var tax in this.TaxonomyAndAllImportsWithDefinitionsOnly)
            {
                CreateListOfFactsWhichCanBeWithoutSegmentAndScenarioButFromCube(tax);
            }
        }

        /// <summary>
        /// For each definition role, finds the "all" hypercubes in which every dimension has a
        /// default member. The primary items of such hypercubes may be reported with no scenario or
        /// segment. They are added to the cached sets, and the role's presentation link, if any, is
        /// used to tell begin from end.
        /// </summary>
        private void CreateListOfFactsWhichCanBeWithoutSegmentAndScenarioButFromCube(XsdBO taxonomy)
        {
            foreach (var dl in taxonomy.DefLink)
            {
                foreach (var def in dl.DefintionLinks)
                {
                    PresentationLinkBO presentation = null;
                    CheckIfDefinitionHasPresentation(taxonomy, def, ref presentation);
                    var hyperCubeAll = GetHyperCubesAll(def);
                    if (hyperCubeAll == null || hyperCubeAll.Count == 0) continue;
                    foreach (var hc in hyperCubeAll)
                    {
                        // A hypercube with no dimensions also counts as all-default, because the
                        // loop never clears the flag.
                        var hasDefault = true;
                        foreach (var dim in hc.Dimensions)
                        {
                            if (!CheckIfDimensionHasDefaultMember(dim))
                            {
                                hasDefault = false;
                                break;
                            }
                        }
                        if (hasDefault)
                        {
                            List<PresentationBO> allPresentations = null;
                            if (presentation != null)
                            {
                                allPresentations = new List<PresentationBO>();

                                // Flattens the role's presentation tree into one list so each
                                // primary item can be matched by Href.
                                GetAllElementsOfPresentation(presentation.Presentations, allPresentations);
                            }
                            // Starts from the hypercube's primary element; IncludeFactsToList
                            // walks its children recursively.
                            IncludeFactsToList(new List<HycElement>() { hc.HycPrimElement }, allPresentations);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sorts each primary item into the cached sets. An instant item presented with the start
        /// label goes to the begin set. An instant item goes to the end set when the role has no
        /// presentation, when the item is absent from it, or when some arc for it uses another
        /// label role. Duration items always go to the period set. Example: an instant item
        /// presented once with the start label and once plainly lands in both begin and end.
        /// </summary>
        private void IncludeFactsToList(List<HycElement> elements, List<PresentationBO> allPresentations)
        {
            foreach (var elDef in elements)
            {
                List<PresentationBO> prFiltered = null;
                if (allPresentations != null)
                {
                    prFiltered = allPresentations.Where(pr => pr.Href == elDef.Href).ToList();
                }
                // The taxonomy element is resolved lazily here because its period type is read
                // below.
                if (elDef.Element == null) SetElementToTaxonomyObject(elDef);
                if (prFiltered != null)
                {
                    var preStart = prFiltered.FirstOrDefault(p => p.PreferredLabelRole == START_LABEL);
                    if (preStart != null)
                    {
                        if (elDef.Element.PeriodType == XsdPeriodType.Instant)
                        {
                            _factsWithEmptyScenarioOrSegmentForBegin.Add(GetFullNmspAndNameForTaxObj(elDef));
                        }
                    }
                    
                }
                var presLink = prFiltered != null ? prFiltered.FirstOrDefault(p => p.PreferredLabelRole != START_LABEL) : null;
                if (prFiltered == null || presLink != null || prFiltered.Count == 0)
                {
                    if (elDef.Element.PeriodType == XsdPeriodType.Instant)
                    {
                        _factsWithEmptyScenarioOrSegmentForEnd.Add(GetFullNmspAndNameForTaxObj(elDef));
                    }
                }
                if (elDef.Element.PeriodType == XsdPeriodType.Duration)
                {
                    _factsWithEmptyScenarioOrSegmentForPeriod.Add(GetFullNmspAndNameForTaxObj(elDef));
                }


                // Child items are handled with the same presentation list as their parent.
                if (elDef.Children != null && elDef.Children.Count > 0)
                {
                    IncludeFactsToList(elDef.Children, allPresentations);
                }
            }
        }

        /// <summary>
        /// Runs GetPresentation for each taxonomy that has presentation links.
        /// </summary>
        private void GetPresentationFromImports()
        {
            foreach (var tax in this.TaxonomyAndAllImportsWithPresentationsOnly)
            {
                GetPresentation(tax);
            }
        }



        /// <summary>
        /// Searches every "all" hypercube in all definition taxonomies whose primary element tree
        /// contains the fact. The element must also be acceptable in the role's presentation for
        /// the requested period side, and the context must fit the hypercube's dimensions. A
        /// non-typed fact returns the first such hypercube. For a typed fact, the Href of every
        /// such hypercube goes into typedNodeId and the first one is returned.
        /// </summary>
        private HyperCubeBO SearchInDefinitionForLabel(Fact fact, Diwen.Xbrl.Context context, bool isTyped, List<string> typedNodeId, out bool existInTaxonomy, bool forBegin)
        {
            existInTaxonomy = false;
            // Key used to match the fact against hypercube elements and presentation nodes.
            string factMetricName = GetNmspAndNameOfFact(fact);
            HyperCubeBO firstHc = null;
            foreach (var tax in this.TaxonomyAndAllImportsWithDefinitionsOnly)
            {
                // Errors are caught per taxonomy, so a failure in one taxonomy is logged and the
                // next one is still searched.
                try
                {

                    if (tax.DefLink != null && tax.DefLink.Count > 0)
                    {
                        foreach (var dl in tax.DefLink)
                        {
                            if (dl.DefintionLinks != null && dl.DefintionLinks.Count > 0)
                            {
                                foreach (var def in dl.DefintionLinks)
                                {
                                    {
                                        var hcs = def.HyperCubes.Where(h => h.ArcRole == ArcRole.All);

                                        foreach (var hc in hcs)
                                        {
                                            var hypElem = CheckElementsAndReturnHycElement(new List<HycElement>() { hc.HycPrimElement }, factMetricName);
                                            if (hypElem != null)
                                            {
                                                PresentationLinkBO presentation = null;
                                                CheckIfDefinitionHasPresentation(tax, def, ref presentation);
                                                // A role without a presentation link accepts only
                                                // end-side lookups; a begin lookup needs an explicit
                                                // start-label arc.
                                                bool existInPre = presentation == null && !forBegin;
                                                if (presentation != null)
                                                {
                                                    List<PresentationBO> allElementsOfPresentations = new List<PresentationBO>();
                                                    GetAllElementsOfPresentation(presentation.Presentations, allElementsOfPresentations);
                                                    foreach (var presentationBo in allElementsOfPresentations)
                                                    {
                                                        // Every flattened node is set up here before the
                                                        // name comparisons below read it.
                                                        SetElementToPresentation(presentationBo, false);
                                                    }
                                                    if (forBegin)
                                                    {
                                                        var preStb = allElementsOfPresentations.FirstOrDefault(p => p.PreferredLabelRole == START_LABEL && GetNmspAndNameForTaxObj(p) == factMetricName);
                                                        if (preStb != null) existInPre = true;
                                                    }
                                                    else
                                                    {
                                                        // On the end side, the element is accepted if it has
                                                        // any arc without the start label. It is also
                                                        // accepted if it does not appear in the presentation
                                                        // at all. It is rejected only when every arc for it
                                                        // uses the start label.
                                                        var presEnd = allElementsOfPresentations.FirstOrDefault(p => p.PreferredLabelRole != START_LABEL && GetNmspAndNameForTaxObj(p) == factMetricName);
                                                        if (presEnd != null) existInPre = true;
                                                        else
                                                        {
                                                            var presEnd2 = allElementsOfPresentations.FirstOrDefault(p => GetNmspAndNameForTaxObj(p) == factMetricName);
                                                            if (presEnd2 == null) existInPre = true;
                                                        }
                                                    }
                                                }
                                                if (existInPre)
                                                {
                                                    // Set as soon as the element is found, even if the
                                                    // dimension check that follows fails.
                                                    existInTaxonomy = true;
                                                    var hasRequiredDimensions = CheckDimensions(hc.Dimensions, context);
                                                    if (hasRequiredDimensions)
                                                    {
                                                        if (isTyped)
                                                        {
                                                            typedNodeId.Add(hc.Hypercube_Href);
                                                            if (firstHc == null) firstHc = hc;
                                                        }
                                                        else
                                                        {
                                                            return hc;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Logger.Log.Error("", ex);
                }

            }
            // Null when no hypercube matched; for typed facts, the first match collected above.
            return firstHc;
        }
    }
}
