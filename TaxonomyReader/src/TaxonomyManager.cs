/*
 * Answers lookup questions against the taxonomy held in the static MAINXSD: its presentation,
 * calculation and definition linkbases. Most queries first pick the link whose Href matches a
 * given link reference, then walk the PresentationBO or CalculationBO tree depth-first through
 * Children and stop at the first match. Several results are built in instance fields
 * (m_tempDomainList, m_RepEls, m_NonRepEls, sb1) that a public method resets and its recursive
 * helpers fill, so two calls running at once on one instance would share them. MAINXSD must be
 * assigned before any linkbase query, and because it is static, every instance reads the same
 * taxonomy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TaxonomyReader.Model.BusinessObjects;
using System.Text.RegularExpressions;
using TaxonomyReader.Model.XmlObject;

namespace TaxonomyReader
{
    [Obsolete("нет ссылок. Вероятно можно удалить.")]
    public class TaxonomyManager
    {
        /// <summary>
        /// Shared taxonomy root read by the linkbase queries below; a query made while it is null
        /// throws NullReferenceException when it reads PresLink, CalcLink or DefLink.
        /// </summary>
        public static XsdBO MAINXSD;
        public static Hashtable EXTENDEDTYPES;

        /// <summary>
        /// Result list of FindNonReportedNonAbstractElements; the recursive traversal appends to
        /// it.
        /// </summary>
        public List<string> m_NonRepEls;
        /// <summary>
        /// Reported element hrefs passed to FindNonReportedNonAbstractElements, kept in a field so
        /// the recursive traversal can test membership without a parameter.
        /// </summary>
        public List<string> m_RepEls;

        /// <summary>
        /// Returns the text after the last path separator, e.g. "schemas\core\a.xsd" gives "a.xsd";
        /// an empty string gives an empty string because Split returns one empty part.
        /// </summary>
        private string GetXsdName(string xsdName)
        {
            string newXsdName = "";
            // Addresses with the http scheme are split on forward slashes only, keeping the last
            // segment.
            if (xsdName.Contains("http://"))
            {
                string[] parts = xsdName.Split('/');
                newXsdName = parts[parts.Length - 1];
            }
            else
            {
                // Forward slashes become backslashes so a single split handles mixed separators,
                // e.g. "a/b\c.xsd" gives "c.xsd".
                if (xsdName.Contains("/"))
                {
                    xsdName = xsdName.Replace('/', '\\');
                }
                string[] parts = xsdName.Split('\\');
                newXsdName = parts[parts.Length - 1];
            }
            return newXsdName;
        }

        public List<string> ValidateAllTaxonomies()
        {
            List<string> listError = new List<string>();
            return listError;
        }
               
        /// <summary>
        /// Collects "href:::label" entries; besides holding the result, a non-empty count is the
        /// signal that stops every search loop feeding it.
        /// </summary>
        List<string> m_tempDomainList = new List<string>();
        /// <summary>
        /// Only the first presentation linkbase, PresLink[0], is searched. In its first link whose
        /// Href equals link_href that yields entries, the first node matching ele_href is located
        /// and every descendant of that node's children is listed as "href:::preferredLabel", e.g.
        /// dimension → domain → {m1, m2 → {m3}} gives m1, m2, m3 but not the domain itself. Returns
        /// an empty list when nothing matches.
        /// </summary>
        public List<string> GetDynamicMembersForDimension(string ele_href, string link_href)
        {
            // With no presentation linkbase the result is null, not an empty list, so callers must
            // test for both.
            if (MAINXSD.PresLink == null || MAINXSD.PresLink.Count == 0)
            {
                return null;
            }

            // A fresh list is needed because a leftover non-empty list from an earlier call would
            // stop the search before it starts.
            m_tempDomainList = new List<string>();
            foreach (PresentationLinkBO presLink in MAINXSD.PresLink[0].PresentationLinks)
            {
                if (presLink.Href == link_href)
                {
                    foreach (PresentationBO prbo in presLink.Presentations)
                    {
                        // Stops at the first top-level presentation that produced entries, so
                        // later occurrences of the dimension are ignored.
                        if (m_tempDomainList.Count > 0)
                        {
                            break;
                        }
                        SetTempDomainList(ele_href, prbo);
                    }
                }
                if (m_tempDomainList.Count > 0)
                {
                    break;
                }
            }
            for (int i = 0; i < m_tempDomainList.Count; i++)
            {
                // Regex.Split on ":::" splits literally since colons are not pattern characters;
                // every entry built by AddAllDomains contains the separator, so index 1 exists.
                // Commas in the label become spaces, e.g. "m1:::Cash, total" becomes "m1:::Cash
                // total", and the parts are rejoined with ":::".
                if (Regex.Split(m_tempDomainList[i], ":::")[1].Contains(',')) // if a dommember label has a comma in it then we should change it to a space
                {
                    string[] parts = Regex.Split(m_tempDomainList[i], ":::");
                    parts[1] = parts[1].Replace(',', ' ');
                    m_tempDomainList[i] = string.Join(":::", parts);
                }
            }
            return m_tempDomainList;
        }

        /// <summary>
        /// Depth-first search for the node whose Href equals ele_href and which has children; that
        /// node's children are expanded by AddAllDomains. A match with null Children falls to the
        /// else branch and yields nothing, and a match whose children have no descendants leaves
        /// the list empty, so the search goes on into later siblings.
        /// </summary>
        private void SetTempDomainList(string ele_href, PresentationBO prbo)
        {
            if (prbo.Href == ele_href && prbo.Children != null)
            {
                foreach (PresentationBO childPrbo in prbo.Children)
                {
                    AddAllDomains(childPrbo);
                }
            }
            else
            {
                if (prbo.Children != null)
                {
                    foreach (PresentationBO childPrbo in prbo.Children)
                    {
                        // Once any entry exists the remaining siblings are skipped, so only the
                        // first productive match contributes.
                        if (m_tempDomainList.Count > 0)
                        {
                            return;
                        }
                        SetTempDomainList(ele_href, childPrbo);
                    }
                }
            }
        }

        /// <summary>
        /// Pre-order: each child is added before its own descendants, so entries follow tree order;
        /// a child with null Children is added but not descended into.
        /// </summary>
        private void AddAllDomains(PresentationBO prbo1)
        {
            if (prbo1.Children != null)
            {
                foreach (PresentationBO prb1 in prbo1.Children)
                {
                    m_tempDomainList.Add(prb1.Href + ":::" + prb1.PreferredLabel);
                    if (prb1.Children != null)
                    {
                        AddAllDomains(prb1);
                    }
                }
            }
        }        

        /// <summary>
        /// Returns the first label whose LabelRole equals the node's PreferredLabelRole, or null
        /// when none matches.
        /// </summary>
        public string GetPreferredLabel(PresentationBO prbo)
        {
            foreach (LabelBO label_line in prbo.PresentationLabel)
            {
                if (label_line.LabelRole == prbo.PreferredLabelRole)
                {
                    return label_line.Label;
                }
            }
            return null;
        }

        /// <summary>
        /// Tells whether child is an immediate child of parent in the link whose Href equals
        /// linkRef. The inner loop returns on its first pass, so only the first top-level
        /// presentation of the first matching link that has presentations is examined; a matching
        /// link with no presentations lets the scan continue to later links.
        /// </summary>
        public bool IsDirectParentChild(string linkRef, string parent, string child)
        {
            foreach (PresentationLinkbaseBO presLinkBase in MAINXSD.PresLink)
            {
                foreach (PresentationLinkBO presBO in presLinkBase.PresentationLinks)
                {
                    if (presBO.Href == linkRef)
                    {
                        foreach (PresentationBO prbo in presBO.Presentations)
                        {
                            return IsDirectParentChildRecursive(prbo, parent, child);
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// At a node matching parent the answer is decided by its immediate children alone and no
        /// deeper copy of parent below it is checked; otherwise every child subtree is tried in
        /// order until one returns true.
        /// </summary>
        private bool IsDirectParentChildRecursive(PresentationBO prbo, string parent, string child)
        {
            if (prbo.Href == parent)
            {
                if (prbo.Children != null)
                {
                    foreach (PresentationBO childPrbo in prbo.Children)
                    {
                        if (childPrbo.Href == child)
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
            else
            {
                if (prbo.Children != null)
                {
                    foreach (PresentationBO childPrbo in prbo.Children)
                    {
                        bool isDirParCh = IsDirectParentChildRecursive(childPrbo, parent, child);
                        if (isDirParCh)
                        {
                            return isDirParCh;
                        }
                    }
                }
            }
            return false;
        }

        List<string> presParents;
        public List<string> GetAllPresParents(string link_href, string ele_href)
        {
            presParents = new List<string>();
            foreach (PresentationLinkbaseBO presLinkBase in MAINXSD.PresLink)
            {
                foreach (PresentationLinkBO presBO in presLinkBase.PresentationLinks)
                {
                    if (link_href == presBO.Href)
                    {
                        foreach (PresentationBO prbo in presBO.Presentations)
                        {
                            if (prbo.Href == ele_href)
                            {
                                return null;
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Same traversal as IsDirectParentChild with the arguments in child-then-parent order, so
        /// IsDirectChildParent(link, c, p) equals IsDirectParentChild(link, p, c).
        /// </summary>
        public bool IsDirectChildParent(string linkRef, string child, string parent)
        {
            foreach (PresentationLinkbaseBO presLinkBase in MAINXSD.PresLink)
            {
                foreach (PresentationLinkBO presBO in presLinkBase.PresentationLinks)
                {
                    if (presBO.Href == linkRef)
                    {
                        foreach (PresentationBO prbo in presBO.Presentations)
                        {
                            return IsDirectChildParentRecursive(prbo, child, parent);
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Mirrors IsDirectParentChildRecursive: a node matching parent is judged by its immediate
        /// children only, otherwise each child subtree is searched.
        /// </summary>
        private bool IsDirectChildParentRecursive(PresentationBO prbo, string child, string parent)
        {
            if (prbo.Href == parent)
            {
                if (prbo.Children != null)
                {
                    foreach (PresentationBO childPrbo in prbo.Children)
                    {
                        if (childPrbo.Href == child)
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
            else
            {
                if (prbo.Children != null)
                {
                    foreach (PresentationBO childPrbo in prbo.Children)
                    {
                        bool isDirParCh = IsDirectChildParentRecursive(childPrbo, child, parent);
                        if (isDirParCh)
                        {
                            return isDirParCh;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Searches every top-level presentation of every link with a matching Href across all
        /// linkbases and returns the Order of the first node found in pre-order; a missing element
        /// returns 0, which cannot be told apart from a real order of 0.
        /// </summary>
        public double GetOrderForPresentationElement(string link_href, string presEl_Href)
        {
            foreach (PresentationLinkbaseBO presLinkBase in MAINXSD.PresLink)
            {
                foreach (PresentationLinkBO presBO in presLinkBase.PresentationLinks)
                {
                    if (presBO.Href == link_href)
                    {
                        foreach (PresentationBO prbo in presBO.Presentations)
                        {
                            PresentationBO prboRef = FindPresentationElementRecursive(prbo, presEl_Href);
                            if (prboRef != null)
                            {
                                return prboRef.Order;
                            }
                        }
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Pre-order search: the node itself is tested before its children, and the first match in
        /// child order wins.
        /// </summary>
        private PresentationBO FindPresentationElementRecursive(PresentationBO prbo, string presEl_Href)
        {
            if (prbo.Href == presEl_Href)
            {
                return prbo;
            }
            if (prbo.Children != null)
            {
                foreach (PresentationBO childPr in prbo.Children)
                {
                    PresentationBO retprbo = FindPresentationElementRecursive(childPr, presEl_Href);
                    if (retprbo != null)
                    {
                        return retprbo;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// True when ele_href is found under a dimension node as a domain-member, in any top-level
        /// presentation of any link whose Href equals link_href.
        /// </summary>
        public bool CheckDomainElement(string ele_href, string link_href)
        {
            foreach (PresentationLinkbaseBO presLinkBase in MAINXSD.PresLink)
            {
                foreach (PresentationLinkBO presBO in presLinkBase.PresentationLinks)
                {
                    if (link_href == presBO.Href)
                    {
                        foreach (PresentationBO prbo in presBO.Presentations)
                        {
                            if (CheckDomainElementRecursive(prbo, ele_href))
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// A node equal to ele_href returns false without descending. Each child whose element is a
        /// dimensionItem has its whole subtree searched by FindDimensionChild; any other child is
        /// recursed into here. Every child must have a non-null Element or the SubstitutionGroup
        /// read throws.
        /// </summary>
        private bool CheckDomainElementRecursive(PresentationBO presBo, string ele_href)
        {
            if (presBo.Href == ele_href)
            {
                return false;
            }
            else
            {
                if (presBo.Children != null)
                {
                    foreach (PresentationBO ch_presBo in presBo.Children)
                    {
                        // Example: root → dim (dimensionItem) → domain → member, where member is
                        // ele_href on a domain-member arc: FindDimensionChild(dim) skips dim and
                        // domain, matches member and returns true.
                        if (ch_presBo.Element.SubstitutionGroup == XsdSubstitutionGroup.dimensionItem)
                        {
                            if (FindDimensionChild(ch_presBo, ele_href))
                            {
                                return true;
                            }
                        }
                        else if (CheckDomainElementRecursive(ch_presBo, ele_href))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Matches on both href and a Domain_Member arc role, so the same element reached through
        /// another arc role does not count; the whole subtree, including the starting node, is
        /// searched.
        /// </summary>
        private bool FindDimensionChild(PresentationBO presBo, string ele_href)
        {
            if (presBo.Href == ele_href && presBo.ArcRole == ArcRole.Domain_Member)
            {
                return true;
            }
            if (presBo.Children != null)
            {
                foreach (PresentationBO childPresBo in presBo.Children)
                {
                    if (FindDimensionChild(childPresBo, ele_href))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the first CalculationBO, in pre-order, whose Element_Href equals primEl in any
        /// calculation link whose Href equals link_ref, or null.
        /// </summary>
        public CalculationBO GetCalculationObjectByElHref(string link_ref, string primEl)
        {
            foreach (CalculationLinkbaseBO calbok in MAINXSD.CalcLink)
            {
                foreach (CalculationLinkBO calbo in calbok.CalculationLinks)
                {
                    if (calbo.Href == link_ref)
                    {
                        foreach (CalculationBO prbo in calbo.Calculations)
                        {
                            CalculationBO calboRef = GetCalculationBo(prbo, primEl);
                            if (calboRef != null)
                            {
                                return calboRef;
                            }
                        }
                    }
                }
            }
            return null;
        }

        private CalculationBO GetCalculationBo(CalculationBO calbo, string primEl)
        {
            if (calbo.Element_Href == primEl)
            {
                return calbo;
            }
            if (calbo.Children != null)
            {
                foreach (CalculationBO child_cal in calbo.Children)
                {
                    CalculationBO calRef = GetCalculationBo(child_cal, primEl);
                    if (calRef != null)
                    {
                        return calRef;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Scans every definition link regardless of its Href and returns the first hypercube whose
        /// Hypercube_Href matches, or null; a hypercube used in several links is found only in the
        /// first.
        /// </summary>
        public HyperCubeBO GetHypercubeBoByHref(string hypercube_ref)
        {
            foreach (DefinitonLinkbaseBO defLinkBase in MAINXSD.DefLink)
            {
                foreach (DefinitionLinkBO defBo in defLinkBase.DefintionLinks)
                {
                    foreach (HyperCubeBO hcBo in defBo.HyperCubes)
                    {
                        if (hcBo.Hypercube_Href == hypercube_ref)
                        {
                            return hcBo;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Same scan as GetHypercubeBoByHref, returning the ExtendedLinkRole of the link that holds
        /// the first matching hypercube, or null.
        /// </summary>
        public string GetHypercubeBoParentByHref(string hypercube_ref)
        {
            foreach (DefinitonLinkbaseBO defLinkBase in MAINXSD.DefLink)
            {
                foreach (DefinitionLinkBO defBo in defLinkBase.DefintionLinks)
                {
                    foreach (HyperCubeBO hcBo in defBo.HyperCubes)
                    {
                        if (hcBo.Hypercube_Href == hypercube_ref)
                        {
                            return defBo.ExtendedLinkRole;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Same scan again, returning the hypercube's ContextElement.
        /// </summary>
        public ContextElement GetContextElementForHypercubeBoByHref(string hypercube_ref)
        {
            foreach (DefinitonLinkbaseBO defLinkBase in MAINXSD.DefLink)
            {
                foreach (DefinitionLinkBO defBo in defLinkBase.DefintionLinks)
                {
                    foreach (HyperCubeBO hcBo in defBo.HyperCubes)
                    {
                        if (hcBo.Hypercube_Href == hypercube_ref)
                        {
                            return hcBo.ContextElement;
                        }
                    }
                }
            }
            // A hypercube that is not found yields segment, so the result cannot tell a missing
            // hypercube from one whose context element is segment.
            return ContextElement.segment;
        }

        /// <summary>
        /// Finds a node by both href and order text. Only the first link whose Href equals link_ref
        /// is searched: after its presentations are tried, null is returned even if later links
        /// share that Href.
        /// </summary>
        public PresentationBO GetPresentationElement(string link_ref, string element_ref, string order)
        {
            foreach (PresentationLinkbaseBO presLinkBase in MAINXSD.PresLink)
            {
                foreach (PresentationLinkBO presLinkBo in presLinkBase.PresentationLinks)
                {
                    if (presLinkBo.Href == link_ref)
                    {
                        foreach (PresentationBO prbo in presLinkBo.Presentations)
                        {
                            PresentationBO prbo_Return = FindPresentationElementRecursive(prbo, element_ref, order);
                            if (prbo_Return != null)
                            {
                                return prbo_Return;
                            }
                        }
                        return null;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Order is compared as text, so order must equal Order.ToString() exactly, e.g. "2" rather
        /// than "2.0". A node whose href matches but whose order differs still has its children
        /// searched.
        /// </summary>
        private PresentationBO FindPresentationElementRecursive(PresentationBO prbo, string element_ref, string order)
        {
            if (prbo.Href == element_ref)
            {
                if (prbo.Order.ToString() == order)
                {
                    return prbo;
                }
            }
            if (prbo.Children != null)
            {
                foreach (PresentationBO child_prbo in prbo.Children)
                {
                    PresentationBO prboRef = FindPresentationElementRecursive(child_prbo, element_ref, order);
                    if (prboRef != null)
                    {
                        return prboRef;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Lists the href of every non-abstract element in every presentation tree that is not in
        /// ReportedElements. The list is not de-duplicated: an element reached more than once, such
        /// as through several links, is added each time. Each membership test is a linear
        /// List.Contains scan.
        /// </summary>
        public List<string> FindNonReportedNonAbstractElements(List<string> ReportedElements)
        {
            m_RepEls = ReportedElements;
            m_NonRepEls = new List<string>();
            foreach (PresentationLinkbaseBO prblObj in MAINXSD.PresLink)
            {
                foreach (PresentationLinkBO prblo in prblObj.PresentationLinks)
                {
                    foreach (PresentationBO prbo in prblo.Presentations)
                    {
                        if (prbo.Element != null)
                        {
                            if (!prbo.Element.IsAbstract)
                            {
                                if (!m_RepEls.Contains(prbo.Href))
                                {
                                    m_NonRepEls.Add(prbo.Href);
                                }
                            }
                        }
                        TraversePresentationElementRecursive(prbo);
                    }
                }
            }
            return m_NonRepEls;
        }

        /// <summary>
        /// Pre-order walk: the node is tested first, then its children; a node without an Element
        /// is skipped, but its children are still visited.
        /// </summary>
        private void TraversePresentationElementRecursive(PresentationBO prbo)
        {
            if (prbo.Element != null)
            {
                if (!prbo.Element.IsAbstract)
                {
                    if (!m_RepEls.Contains(prbo.Href))
                    {
                        m_NonRepEls.Add(prbo.Href);
                    }
                }
            }
            if (prbo.Children != null)
            {
                foreach (PresentationBO childprbo in prbo.Children)
                {
                    TraversePresentationElementRecursive(childprbo);
                }
            }
        }

        /// <summary>
        /// Finds the hypercube by href in any definition link, then the dimension by href, and
        /// checks whether dom lies in the domain tree. The innermost loop returns on its first
        /// pass, so only the first domain of the first matching dimension is searched; a dimension
        /// with no domains lets the scan continue.
        /// </summary>
        public bool IsHycDimDomPresent(string hyc, string dim, string dom)
        {
            foreach (DefinitonLinkbaseBO defLinkBObj in MAINXSD.DefLink)
            {
                foreach (DefinitionLinkBO defLinkBo in defLinkBObj.DefintionLinks)
                {
                    foreach (HyperCubeBO hcbo in defLinkBo.HyperCubes)
                    {
                        if (hcbo.Hypercube_Href == hyc)
                        {
                            foreach (HycDimension hdbo in hcbo.Dimensions)
                            {
                                if (dim == hdbo.Href)
                                {
                                    foreach (HycDomain hdom in hdbo.Domains)
                                    {
                                        return GetHycDomainRecursive(dom, hdom);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Depth-first over ChildDomains; true as soon as any domain in the tree, including the
        /// starting one, has an Href equal to dom.
        /// </summary>
        private bool GetHycDomainRecursive(string dom, HycDomain hycDom)
        {
            if (hycDom.Href == dom)
            {
                return true;
            }
            else if (hycDom.ChildDomains != null)
            {
                foreach (HycDomain hd in hycDom.ChildDomains)
                {
                    bool ret = GetHycDomainRecursive(dom, hd);
                    if (ret)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Message buffer for CheckDimensionInDefinition, filled by PresentationElementRecursive
        /// and replaced at the start of each call.
        /// </summary>
        StringBuilder sb1 = new StringBuilder();
        /// <summary>
        /// Walks every node of every presentation link and, for each dimensionItem node, asks
        /// whether the definition link with the same Href lists that dimension in a hypercube. Each
        /// miss adds a line such as "Dimension: d1 not present in DefinitionLink: L" followed by a
        /// newline; an empty string means every dimension was found. A dimension that appears twice
        /// is reported twice.
        /// </summary>
        public string CheckDimensionInDefinition()
        {
            sb1 = new StringBuilder();
            foreach (PresentationLinkbaseBO presLinkBase in MAINXSD.PresLink)
            {
                foreach (PresentationLinkBO presLink in presLinkBase.PresentationLinks)
                {
                    foreach (PresentationBO presBo in presLink.Presentations)
                    {
                        PresentationElementRecursive(presBo, presLink.Href);
                    }
                }
            }
            return sb1.ToString();
        }

        /// <summary>
        /// Every visited node must have a non-null Element; the SubstitutionGroup read is unguarded
        /// and would throw otherwise.
        /// </summary>
        private void PresentationElementRecursive(PresentationBO prbo, string lnHref)
        {
            if (prbo.Element.SubstitutionGroup == XsdSubstitutionGroup.dimensionItem)
            {
                if (!CheckHycDimElementInDefLink(lnHref, prbo.Href))
                {
                    sb1.Append("Dimension: " + prbo.Href + " not present in DefinitionLink: " + lnHref + Environment.NewLine);
                }
            }
            if (prbo.Children != null)
            {
                foreach (PresentationBO childPrbo in prbo.Children)
                {
                    PresentationElementRecursive(childPrbo, lnHref);
                }
            }
        }

        /// <summary>
        /// True when a hypercube of the first definition link whose Href equals link_ref has a
        /// dimension whose Href equals element_ref; List.Find returns null when no dimension
        /// matches.
        /// </summary>
        public bool CheckHycDimElementInDefLink(string link_ref, string element_ref)
        {
            foreach (DefinitonLinkbaseBO defLinkBObj in MAINXSD.DefLink)
            {
                foreach (DefinitionLinkBO defLinkBo in defLinkBObj.DefintionLinks)
                {
                    if (defLinkBo.Href == link_ref)
                    {
                        foreach (HyperCubeBO hcbo in defLinkBo.HyperCubes)
                        {
                            if (hcbo.Dimensions.Find(p => p.Href == element_ref) != null)
                            {
                                return true;
                            }
                        }
                        // The result is settled by the first link with a matching Href, so later
                        // definition links sharing that Href are never checked.
                        return false;
                    }
                }
            }
            return false;
        }
    }
}
