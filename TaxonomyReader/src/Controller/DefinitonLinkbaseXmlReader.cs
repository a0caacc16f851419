/*
 * Reads an XBRL definition linkbase file and turns it into a DefinitonLinkbaseBO tree of extended
 * links, hypercubes, dimensions, domains and default dimensions. ReadDefinitionLinkbase drives the
 * work in two phases. FillMembers streams the XML once, storing each definitionLink,
 * definitionArc, loc and roleRef in an id-keyed dictionary and registering each id under hashed
 * composite keys. BuildDefinitionLinkbaseObject then walks the stored links and resolves arcs and
 * locators through those indexes, with recursive helpers following dimension-domain and
 * domain-member chains. All state lives in instance fields, so it is cleared before each repeated
 * read and on Dispose.
 */
using System;
using System.Linq;
using System.Xml;
using System.Collections.Generic;
using TaxonomyReader.Model.XmlObject;
using TaxonomyReader.Hash;
using TaxonomyReader.Helper;
namespace TaxonomyReader.Controller
{
    /// <summary>
    /// Keeps the parsed XML in memory between FillMembers and BuildDefinitionLinkbaseObject. One
    /// instance reads one file path, and each call to ReadDefinitionLinkbase reads that file from
    /// disk again.
    /// </summary>
    internal class DefinitonLinkbaseXmlReader : LinkbaseXmlReaderBase, IDisposable
    {
        #region Constants
        /// <summary>
        /// Arc role values of the XBRL Dimensions specification. They are compared ordinally, so an
        /// arcrole attribute is only picked up when it matches exactly, including case.
        /// </summary>
        const string ARC_ROLE_HYPERCUBE_DIMENSION_STRING = "http://xbrl.org/int/dim/arcrole/hypercube-dimension";
        const string ARC_ROLE_DIMENSION_DOMAIN_STRING = "http://xbrl.org/int/dim/arcrole/dimension-domain";
        const string ARC_ROLE_DOMAIN_MEMBER_STRING = "http://xbrl.org/int/dim/arcrole/domain-member";
        const string ARC_ROLE_DIMENSION_DEFAULT_STRING = "http://xbrl.org/int/dim/arcrole/dimension-default";
        /// <summary>
        /// Value of the xlink type attribute that the fallback cube searches require.
        /// CheckDefinitionArcId_TypeArcRole does not return arcs whose type attribute differs or is
        /// missing.
        /// </summary>
        const string TYPE_DA_ARC_STRING = "arc";
        #endregion Constants
        #region Controling Members
        /// <summary>
        /// False until the first ReadDefinitionLinkbase call and true afterwards, so every later
        /// call first clears the dictionaries and indexes filled by the previous read.
        /// </summary>
        bool _needReInit;
        /// <summary>
        /// Id of the definitionLink element most recently opened during FillMembers. Each arc and
        /// locator read after it is stamped with this id, which is how children are tied to their
        /// parent link.
        /// </summary>
        int _currentDefinitionLink_Id;
        #endregion
        #region Methods
        #region Helper Methods
        /// <summary>
        /// Scans candidate locator ids taken from a hash bucket and returns the first locator that
        /// belongs to the given link and has exactly this label (ordinal). It returns null when
        /// none matches or the list is empty. The recheck is needed because a bucket is keyed only
        /// by a hash.
        /// </summary>
        Locator FindLocator(List<int> locatorIds, int definitionLinkId, string label)
        {
            Locator locator = null;
            for (int Index = 0; Index < locatorIds.Count; Index++)
            {
                locator = _locators[locatorIds[Index]];
                if (locator.Parent_Id.Equals(definitionLinkId) && string.Equals(locator.Label, label, StringComparison.Ordinal))
                    break;
                else
                    locator = null;
            }
            return locator;
        }
        /// <summary>
        /// Same pattern for role references: returns the first roleRef among the candidates whose
        /// RoleURI equals roleURI ordinally, or null. Role references are not tied to a definition
        /// link, so only the URI is checked.
        /// </summary>
        RoleRef FindRoleRef(List<int> roleRefIds, string roleURI)
        {
            RoleRef roleRef = null;
            for (int Index = 0; Index < roleRefIds.Count; Index++)
            {
                roleRef = _roleRefs[roleRefIds[Index]];
                if (string.Equals(roleRef.RoleURI, roleURI, StringComparison.Ordinal))
                    break;
                else
                    roleRef = null;
            }
            return roleRef;
        }
        /// <summary>
        /// Collects every locator of the link whose Href ends with href, so a concept referenced by
        /// several locators with different labels yields all of them. Example: hrefs "a.xsd#x" and
        /// "b/a.xsd#x" both match the suffix "a.xsd#x". Result order follows the candidate list.
        /// </summary>
        List<Locator> FindLocators_LikeHref(List<int> locatorIds, int definitionLinkId, string href)
        {
            List<Locator> locatorList = new List<Locator>();
            Locator locator;
            for (int Index = 0; Index < locatorIds.Count; Index++)
            {
                locator = _locators[locatorIds[Index]];
                if (locator.Parent_Id.Equals(definitionLinkId) && locator.Href.EndsWith(href, StringComparison.Ordinal))
                    locatorList.Add(locator);
            }
            return locatorList;
        }
        /// <summary>
        /// Returns the arc objects, not their ids, among the candidates that belong to the link and
        /// have exactly this From label and arc role. The recursive domain and element walks use
        /// it.
        /// </summary>
        List<DefinitionArc> FindDefinitionArcs(List<int> defAcrsIds, int definitionLinkId, string from, string arcRole)
        {
            List<DefinitionArc> defArcList = new List<DefinitionArc>();
            DefinitionArc defArc;
            for (int Index = 0; Index < defAcrsIds.Count; Index++)
            {
                defArc = _definitionArcs[defAcrsIds[Index]];
                if (defArc.DefinitionLink_Id.Equals(definitionLinkId) && string.Equals(defArc.From, from, StringComparison.Ordinal) && string.Equals(defArc.ArcRole, arcRole, StringComparison.Ordinal))
                    defArcList.Add(defArc);
            }
            return defArcList;
        }
        /// <summary>
        /// Returns ids rather than objects, matching link id, xlink type and arc role exactly. The
        /// result feeds DefineCube and GetDimensions, which index _definitionArcs by id.
        /// </summary>
        List<int> CheckDefinitionArcId_TypeArcRole(List<int> defAcrsIds, int definitionLinkId, string type, string arcRole)
        {
            List<int> defArcIds = new List<int>();
            DefinitionArc defArc; int nextId;
            for (int Index = 0; Index < defAcrsIds.Count; Index++)
            {
                nextId = defAcrsIds[Index];
                defArc = _definitionArcs[nextId];
                if (defArc.DefinitionLink_Id.Equals(definitionLinkId) && string.Equals(defArc.Type, type, StringComparison.Ordinal) && string.Equals(defArc.ArcRole, arcRole, StringComparison.Ordinal))
                    defArcIds.Add(nextId);
            }
            return defArcIds;
        }
        /// <summary>
        /// Id-returning twin of FindDefinitionArcs, matching on link id, From label and arc role.
        /// It is used when hypercube-dimension arcs of several locators are merged, so duplicates
        /// can be dropped by id.
        /// </summary>
        List<int> CheckDefinitionArcId_FromArcRole(List<int> defAcrsIds, int definitionLinkId, string from, string arcRole)
        {
            List<int> defArcIds = new List<int>();
            DefinitionArc defArc; int nextId;
            for (int Index = 0; Index < defAcrsIds.Count; Index++)
            {
                nextId = defAcrsIds[Index];
                defArc = _definitionArcs[nextId];
                if (defArc.DefinitionLink_Id.Equals(definitionLinkId) && string.Equals(defArc.From, from, StringComparison.Ordinal) && string.Equals(defArc.ArcRole, arcRole, StringComparison.Ordinal))
                    defArcIds.Add(nextId);
            }
            return defArcIds;
        }
        
        #endregion Helper Methods

        #region Intial Members
        /// <summary>
        /// Parsed elements keyed by a sequential id taken from the dictionary's Count before
        /// insertion. Ids therefore run 0, 1, 2 in document order and stay dense until
        /// ReInitMembers clears everything.
        /// </summary>
        Dictionary<int, DefinitionLink> _definitionLinks = new Dictionary<int, DefinitionLink>();
        Dictionary<int, DefinitionArc> _definitionArcs = new Dictionary<int, DefinitionArc>();
        Dictionary<int, Locator> _locators = new Dictionary<int, Locator>();
        Dictionary<int, RoleRef> _roleRefs = new Dictionary<int, RoleRef>();
        /// <summary>
        /// Search indexes: each maps a hash of a composite key (link id plus type, From, arc role,
        /// label or role URI) to the ids registered under it. Different keys can share a hash, so
        /// the Find and Check helpers narrow the results.
        /// </summary>
        HashTable<int, List<int>> Keys_DefArcs_DefLinkId_Type_ArcRole = new HashTable<int, List<int>>();
        HashTable<int, List<int>> Keys_DefArcs_DefLinkId_From_ArcRole = new HashTable<int, List<int>>();
        HashTable<int, List<int>> Keys_DefArcs_DefLinkId_ArcRole = new HashTable<int, List<int>>();
        /// <summary>
        /// Holds, per link id, the arcs that carry a non-empty contextElement attribute. An empty
        /// bucket for a link switches BuildDefinitionLinkbaseObject to its fallback cube search.
        /// </summary>
        HashTable<int, List<int>> Keys_DefArcs_DefLinkId_ContextElement = new HashTable<int, List<int>>();
        HashTable<int, List<int>> Keys_Locs_DefLinkId_Label = new HashTable<int, List<int>>();
        /// <summary>
        /// All locators of a link, keyed by link id alone, for the href suffix searches.
        /// </summary>
        HashTable<int, List<int>> Keys_Locs_DefLinkId = new HashTable<int, List<int>>();
        HashTable<int, List<int>> Keys_RoleRefs_RoleURI = new HashTable<int, List<int>>();
        
        /// <summary>
        /// File path given to the constructor. Each FillMembers call reads it again, and its last
        /// backslash-separated segment becomes the result's Href.
        /// </summary>
        readonly string _definitionLinkPath = string.Empty;
        #endregion Intial Members

        #region Constructors
        /// <summary>
        /// Rejects null, empty and whitespace-only paths with ArgumentNullException. The file
        /// itself is not opened until ReadDefinitionLinkbase.
        /// </summary>
        internal DefinitonLinkbaseXmlReader(string definitionLinkPath)
        {
            if (string.IsNullOrWhiteSpace(definitionLinkPath))
                throw new ArgumentNullException("definitionLinkPath");
            _definitionLinkPath = definitionLinkPath;
        }
        #endregion
        #region Get Methods
        /// <summary>
        /// Entry point. The first call skips clearing because the collections are still fresh, and
        /// each later call clears them first, so results of an earlier read never leak into a new
        /// one. Parsing must finish before the build step, which only reads the stored dictionaries
        /// and indexes.
        /// </summary>
        internal DefinitonLinkbaseBO ReadDefinitionLinkbase()
        {
            if (_needReInit)
                ReInitMembers();
            _needReInit = true;
            FillMembers();
            return BuildDefinitionLinkbaseObject();
        }
        
        /// <summary>
        /// Builds one DefinitionLinkBO for each stored definitionLink whose role is declared by a
        /// roleRef or equals the default role, and leaves other links out. For each kept link it
        /// collects hypercubes first, then default dimensions.
        /// </summary>
        DefinitonLinkbaseBO BuildDefinitionLinkbaseObject()
        {
            DefinitonLinkbaseBO objDefinitonLinkbaseBO = new DefinitonLinkbaseBO() { DefintionLinks = new List<DefinitionLinkBO>() };
            // Example: "C:\tax\def.xml" splits into three parts and Href becomes "def.xml". A path
            // with no backslash is used whole.
            string[] arPath = _definitionLinkPath.Split('\\');
            objDefinitonLinkbaseBO.Href = arPath[arPath.Length - 1];
            if (_definitionLinks.Count > 0)
            {
                int hashCodeGen; List<int> defArcIds;
                DefinitionLink definitionLink; DefinitionLinkBO definitionLinkBO;
                RoleRef roleRef = null;
                // The dictionary keys are the sequential link ids, so each link's key is also the
                // id used in every search index for its arcs and locators.
                foreach (int Id in _definitionLinks.Keys)
                {
                    definitionLink = _definitionLinks[Id];
                    hashCodeGen = HashCodeGenerator.GetHashFromString(definitionLink.Role);
                    roleRef = FindRoleRef(GetFilteredIds(Keys_RoleRefs_RoleURI, hashCodeGen), definitionLink.Role);
                    // A link whose role has no matching roleRef is kept only when it uses the
                    // default role, and its Href is then null.
                    if (roleRef != null || string.Equals(definitionLink.Role, ROLE_REF_DEFAULT_STRING, StringComparison.Ordinal))
                    {
                        definitionLinkBO = new DefinitionLinkBO() { ExtendedLinkRole = definitionLink.Role, Href = roleRef != null ? roleRef.Href : null };
                        List<HyperCubeBO> hyperCubes = new List<HyperCubeBO>();
                        hashCodeGen=HashCodeGenerator.GetHashFromInt(Id);
                        List<int> defArcIdsForContextElemnt =  GetFilteredIds(Keys_DefArcs_DefLinkId_ContextElement, hashCodeGen);
                        // When no arc of this link is marked with contextElement, the cube is
                        // found by arc role alone: hypercube-dimension arcs first, then
                        // dimension-domain arcs, then domain-member arcs. The single cube's
                        // TargetRole is the link's own role.
                        if (defArcIdsForContextElemnt.Count == 0)
                        {
                            HyperCubeBO hyperCube = new HyperCubeBO() { TargetRole = definitionLinkBO.ExtendedLinkRole };
                            hashCodeGen = HashCodeGenerator.GetHashFromComplex(Id, TYPE_DA_ARC_STRING, ARC_ROLE_HYPERCUBE_DIMENSION_STRING);
                            defArcIds = CheckDefinitionArcId_TypeArcRole(GetFilteredIds(Keys_DefArcs_DefLinkId_Type_ArcRole, hashCodeGen), Id, TYPE_DA_ARC_STRING, ARC_ROLE_HYPERCUBE_DIMENSION_STRING);
                            // With no hypercube-dimension arcs, dimension-domain arcs are tried
                            // next, and the From of the first one becomes the cube's one
                            // dimension.
                            if (defArcIds.Count == 0)
                            {
                                hashCodeGen = HashCodeGenerator.GetHashFromComplex(Id, TYPE_DA_ARC_STRING, ARC_ROLE_DIMENSION_DOMAIN_STRING);
                                defArcIds = CheckDefinitionArcId_TypeArcRole(GetFilteredIds(Keys_DefArcs_DefLinkId_Type_ArcRole, hashCodeGen), Id, TYPE_DA_ARC_STRING, ARC_ROLE_DIMENSION_DOMAIN_STRING);
                                if (defArcIds.Count > 0)
                                {
                                    HycDimension hycDimension = new HycDimension() { Dimension_Label = _definitionArcs[defArcIds[0]].From }; // only one is possible
                                    // Domains are filled from dimension-domain arcs that start at
                                    // that dimension label. The cube gets no primary element on
                                    // this path, because DefineCube is not called.
                                    FillDomainsForDimension(Id, hycDimension);
                                    hyperCube.Dimensions = new List<HycDimension>() { hycDimension };
                                    hyperCubes.Add(hyperCube);
                                }
                                else// when no hyperCube-dimesion and no dimension-domain
                                {
                                    // Builds a cube from domain-member arcs. GetDimensions takes
                                    // each arc's target as a dimension, so the cube's dimensions
                                    // are the members, and the program reads enumeration items
                                    // from them.
                                    hashCodeGen = HashCodeGenerator.GetHashFromComplex(Id, TYPE_DA_ARC_STRING, ARC_ROLE_DOMAIN_MEMBER_STRING);
                                    defArcIds = CheckDefinitionArcId_TypeArcRole(GetFilteredIds(Keys_DefArcs_DefLinkId_Type_ArcRole, hashCodeGen), Id, TYPE_DA_ARC_STRING, ARC_ROLE_DOMAIN_MEMBER_STRING);
                                    DefineCube(Id, hyperCubes, hyperCube, defArcIds);
                                }
                            }
                            else
                                DefineCube(Id, hyperCubes, hyperCube, defArcIds);
                        }
                        else if (defArcIdsForContextElemnt.Count > 0)
                        {
                            DefinitionArc definitionArc;
                            Locator locator; List<Locator> locators;
                            for (int Index = 0; Index < defArcIdsForContextElemnt.Count; Index++)
                            {
                                definitionArc = _definitionArcs[defArcIdsForContextElemnt[Index]];
                                // Prohibited arcs are skipped here and in every other walk, so
                                // they add nothing to the result.
                                if (!string.Equals(definitionArc.Use, ARC_USE_PROHOBIT_STRING, StringComparison.Ordinal))
                                {
                                    HyperCubeBO hyperCube = new HyperCubeBO() { HypercubeDefinedOn = definitionArc.From };
                                    hashCodeGen = HashCodeGenerator.GetHashFromComplex(Id, definitionArc.From);
                                    locator = FindLocator(GetFilteredIds(Keys_Locs_DefLinkId_Label, hashCodeGen), Id, definitionArc.From);
                                    if (locator != null)
                                        hyperCube.HypercubeDefinedOnHref = GetHref(locator.Href);
                                    // The cube is only filled and added when the hypercube label
                                    // resolves to a locator of this link; otherwise the arc is
                                    // dropped.
                                    hashCodeGen = HashCodeGenerator.GetHashFromComplex(Id, definitionArc.To);
                                    locator = FindLocator(GetFilteredIds(Keys_Locs_DefLinkId_Label, hashCodeGen), Id, definitionArc.To);
                                    if (locator != null)
                                    {
                                        hyperCube.Hypercube_Label = definitionArc.To;
                                        hyperCube.TargetRoleRef = definitionArc.TargetRole;
                                        hyperCube.Hypercube_Href = GetHref(locator.Href);
                                        hyperCube.Hypercube_Title = locator.Title;
                                        ContextElement ctxEle;
                                        // The attribute text is parsed case-sensitively into
                                        // ContextElement, and on failure the cube keeps the
                                        // property's default value.
                                        if (Enum.TryParse<ContextElement>(definitionArc.ContextElement, out ctxEle))
                                            hyperCube.ContextElement = ctxEle;
                                        hyperCube.ArcRole = (ArcRole)EnumExtensions.GetEnumValue(definitionArc.ArcRole, typeof(ArcRole));
                                        hashCodeGen = HashCodeGenerator.GetHashFromInt(Id);
                                        // The hypercube concept may appear under several locators
                                        // with different labels. All locators whose href ends with
                                        // the cube's href are gathered, so hypercube-dimension
                                        // arcs starting at any of them count.
                                        locators = FindLocators_LikeHref(GetFilteredIds(Keys_Locs_DefLinkId, hashCodeGen), Id, hyperCube.Hypercube_Href);
                                        if (locators.Count > 0)
                                        {
                                            List<int> defArcIndexes = new List<int>();
                                            List<int> defArclocalIndexes;
                                            for (int Index_2 = 0; Index_2 < locators.Count; Index_2++)
                                            {
                                                locator = locators[Index_2];
                                                hashCodeGen = HashCodeGenerator.GetHashFromComplex(Id, locator.Label, ARC_ROLE_HYPERCUBE_DIMENSION_STRING);
                                                defArclocalIndexes = CheckDefinitionArcId_FromArcRole(GetFilteredIds(Keys_DefArcs_DefLinkId_From_ArcRole, hashCodeGen), Id, locator.Label, ARC_ROLE_HYPERCUBE_DIMENSION_STRING);
                                                if (defArclocalIndexes.Count > 0)
                                                {
                                                    for (int Index_3 = 0; Index_3 < defArclocalIndexes.Count; Index_3++)
                                                    {
                                                        // The same arc id can be reached through more than
                                                        // one locator, so each id is kept once, in
                                                        // first-seen order.
                                                        if (!defArcIndexes.Contains(defArclocalIndexes[Index_3]))
                                                            defArcIndexes.Add(defArclocalIndexes[Index_3]);
                                                    }
                                                }
                                            }
                                            // This is reached only when at least one matching
                                            // locator exists. The cube is then added even if no
                                            // hypercube-dimension arc was found, and its dimension
                                            // list is empty in that case.
                                            DefineCube(Id, hyperCubes, hyperCube, defArcIndexes);
                                        }
                                    }
                                }
                            }
                        }
                        definitionLinkBO.HyperCubes = hyperCubes;
                        //end of hypercubes
                        #region Default Dimensions
                        hashCodeGen = HashCodeGenerator.GetHashFromComplex(Id, ARC_ROLE_DIMENSION_DEFAULT_STRING);
                        defArcIds = GetFilteredIds(Keys_DefArcs_DefLinkId_ArcRole, hashCodeGen);
                        if (defArcIds.Count > 0)
                        {
                            if (definitionLinkBO.DefaultDimensions == null)
                                definitionLinkBO.DefaultDimensions = new List<HycDimension>();
                            DefinitionArc definitionArc;
                            Locator locator;
                            foreach (int defArcId in defArcIds)
                            {
                                definitionArc = _definitionArcs[defArcId];
                                if (!string.Equals(definitionArc.Use, ARC_USE_PROHOBIT_STRING, StringComparison.Ordinal))
                                {
                                    HycDimension hycDim = new HycDimension() { Dimension_Label = definitionArc.From };
                                    hashCodeGen = HashCodeGenerator.GetHashFromComplex(Id, definitionArc.From);
                                    List<int> locIndexes = GetFilteredIds(Keys_Locs_DefLinkId_Label, hashCodeGen);
                                    if (locIndexes.Count > 0)
                                    {
                                        // The first id in the label bucket supplies href and
                                        // title. Unlike FindLocator, this lookup takes it without
                                        // rechecking label or link.
                                        locator = _locators[locIndexes[0]];
                                        hycDim.Href = GetHref(locator.Href);
                                        hycDim.Dimension_Title = locator.Title;
                                    }
                                    HycDomain hycDomain = new HycDomain() { Domain_Label = definitionArc.To };
                                    hashCodeGen = HashCodeGenerator.GetHashFromComplex(Id, definitionArc.To);
                                    locIndexes = GetFilteredIds(Keys_Locs_DefLinkId_Label, hashCodeGen);
                                    if (locIndexes.Count > 0)
                                    {
                                        locator = _locators[locIndexes[0]];
                                        // Initial_Domain_Href keeps the raw locator href, while
                                        // Href holds the value GetHref returns for it.
                                        hycDomain.Initial_Domain_Href = locator.Href;
                                        hycDomain.Href = GetHref(locator.Href);
                                        hycDomain.Domain_Title = locator.Title;
                                    }
                                    hycDim.Domains = new List<HycDomain>() { hycDomain };
                                    definitionLinkBO.DefaultDimensions.Add(hycDim);
                                }
                            }
                        }
                        #endregion
                        // A link is added even when it has neither hypercubes nor default
                        // dimensions; HyperCubes is then an empty list.
                        objDefinitonLinkbaseBO.DefintionLinks.Add(definitionLinkBO);
                    }
                }
            }
            return objDefinitonLinkbaseBO;
        }

        /// <summary>
        /// Shared last step of every cube path: it builds dimensions from the given arc ids, then
        /// the primary element tree, then appends the cube to the link's list. An empty id list
        /// gives a cube with no dimensions.
        /// </summary>
        void DefineCube(int definitionLinkId, List<HyperCubeBO> hypercubes, HyperCubeBO hyperCubeBO, List<int> defArcIndexes)
        {
            hyperCubeBO.Dimensions = GetDimensions(definitionLinkId, defArcIndexes);
            FillHycPrimaryElement(definitionLinkId, hyperCubeBO);
            hypercubes.Add(hyperCubeBO);
        }
        
        /// <summary>
        /// Looks up the locator for the cube's HypercubeDefinedOn label. When no locator matches,
        /// HycPrimElement stays unset and no element tree is built.
        /// </summary>
        void FillHycPrimaryElement(int definitionLinkId, HyperCubeBO hyperCubeBO)
        {
            int hashCodeGen = HashCodeGenerator.GetHashFromComplex(definitionLinkId, hyperCubeBO.HypercubeDefinedOn);
            Locator locator = FindLocator(GetFilteredIds(Keys_Locs_DefLinkId_Label, hashCodeGen), definitionLinkId, hyperCubeBO.HypercubeDefinedOn);
            if (locator != null)
            {
                HycElement hycPriElement = new HycElement() { Id_Label = hyperCubeBO.HypercubeDefinedOn, Href = GetHref(locator.Href), Id_Title = locator.Title };
                hyperCubeBO.HycPrimElement = hycPriElement;//HyperCube-Primary Element
                //find children of parent locator
                FillHycElements(definitionLinkId, hycPriElement);
            }
        }
        /// <summary>
        /// Recursively builds the domain-member tree under an element. Every locator of the link
        /// whose href ends with the element's href is treated as the same concept, so domain-member
        /// arcs from any of its labels add children. Each child is then expanded in turn, depth
        /// first.
        /// </summary>
        void FillHycElements(int definitionLinkId, HycElement hycPrimeElement)
        {
            // Children is created even when nothing is found, so leaf elements carry an empty list
            // rather than null.
            if (hycPrimeElement.Children == null)
                hycPrimeElement.Children = new List<HycElement>();
            int hashCodeGen = HashCodeGenerator.GetHashFromInt(definitionLinkId);
            List<Locator> locators = FindLocators_LikeHref(GetFilteredIds(Keys_Locs_DefLinkId, hashCodeGen), definitionLinkId, hycPrimeElement.Href);
            if (locators.Count > 0)
            {
                Locator locator, locatorTemp;
                List<DefinitionArc> defArcList;
                for (int Index = 0; Index < locators.Count; Index++)
                {
                    locator = locators[Index];
                    hashCodeGen = HashCodeGenerator.GetHashFromComplex(definitionLinkId, locator.Label, ARC_ROLE_DOMAIN_MEMBER_STRING);
                    defArcList = FindDefinitionArcs(GetFilteredIds(Keys_DefArcs_DefLinkId_From_ArcRole, hashCodeGen), definitionLinkId, locator.Label, ARC_ROLE_DOMAIN_MEMBER_STRING);
                    if (defArcList.Count > 0)
                    {
                        DefinitionArc defArc;
                        for (int IndexDef = 0; IndexDef < defArcList.Count; IndexDef++)
                        {
                            defArc = defArcList[IndexDef];
                            if (!string.Equals(defArc.Use, ARC_USE_PROHOBIT_STRING, StringComparison.Ordinal))
                            {
                                hashCodeGen = HashCodeGenerator.GetHashFromComplex(definitionLinkId, defArc.To);
                                locatorTemp = FindLocator(GetFilteredIds(Keys_Locs_DefLinkId_Label, hashCodeGen), definitionLinkId, defArc.To);
                                if (locatorTemp != null)
                                {
                                    // Use is copied from the arc, and prohibited arcs were already
                                    // skipped above.
                                    HycElement hycStructureElement = new HycElement() { Id_Label = defArc.To, Href = GetHref(locatorTemp.Href), Id_Title = locatorTemp.Title, Use = defArc.Use };
                                    double out_double;
                                    // Order is parsed with the current culture. If that fails,
                                    // dots are replaced by commas and parsing is retried, which
                                    // helps cultures that use a comma decimal separator. Order
                                    // stays unset when both attempts fail or the attribute is
                                    // missing.
                                    if (double.TryParse(defArc.Order, out out_double))
                                        hycStructureElement.Order = out_double;
                                    else if (defArc.Order != null && double.TryParse(defArc.Order.Replace(".", ","), out out_double))
                                        hycStructureElement.Order = out_double;
                                    hycPrimeElement.Children.Add(hycStructureElement);
                                    FillHycElements(definitionLinkId, hycStructureElement);
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Turns each given arc into a dimension named by its To label, provided the arc belongs to
        /// the link, is not prohibited and its target resolves to a locator. Each dimension then
        /// gets its domain tree, and output order follows the id list.
        /// </summary>
        List<HycDimension> GetDimensions(int definitionLinkId, List<int> defArcIndexes)
        {
            List<HycDimension> dimensions = new List<HycDimension>();
            if (defArcIndexes.Count > 0)
            {
                DefinitionArc definitionArc;
                Locator locator; int hashCodeGen;
                for (int Index = 0; Index < defArcIndexes.Count; Index++)
                {
                    definitionArc = _definitionArcs[defArcIndexes[Index]];
                    if (definitionArc.DefinitionLink_Id.Equals(definitionLinkId) && !string.Equals(definitionArc.Use, ARC_USE_PROHOBIT_STRING, StringComparison.Ordinal))
                    {
                        hashCodeGen = HashCodeGenerator.GetHashFromComplex(definitionArc.DefinitionLink_Id, definitionArc.To);
                        locator = FindLocator(GetFilteredIds(Keys_Locs_DefLinkId_Label, hashCodeGen), definitionLinkId, definitionArc.To);
                        if (locator != null)
                        {
                            // ArcRole is set to Hypercube_Dimension for every dimension built
                            // here, whatever arc role the source arc had.
                            HycDimension hycDim = new HycDimension() { TargetRoleRef= definitionArc.TargetRole, Dimension_Label = definitionArc.To, Href = GetHref(locator.Href), Initial_Dimension_Href = locator.Href, Dimension_Title = locator.Title, ArcRole = ArcRole.Hypercube_Dimension };
                            FillDomainsForDimension(definitionArc.DefinitionLink_Id, hycDim);
                            dimensions.Add(hycDim);
                        }
                    }
                }
            }
            return dimensions;
        }
        /// <summary>
        /// Adds one domain for each non-prohibited dimension-domain arc starting at the dimension's
        /// label, then expands that domain through FillHycDomains. Domains is created if missing,
        /// so a dimension with no such arcs ends with an empty list.
        /// </summary>
        void FillDomainsForDimension(int definitionLinkId, HycDimension hycDimension)
        {
            if(hycDimension.Domains ==null)
                hycDimension.Domains = new List<HycDomain>();
            int hashCodeGen = HashCodeGenerator.GetHashFromComplex(definitionLinkId, hycDimension.Dimension_Label, ARC_ROLE_DIMENSION_DOMAIN_STRING);
            List<DefinitionArc> defArcList = FindDefinitionArcs(GetFilteredIds(Keys_DefArcs_DefLinkId_From_ArcRole, hashCodeGen), definitionLinkId, hycDimension.Dimension_Label, ARC_ROLE_DIMENSION_DOMAIN_STRING);
            if (defArcList.Count > 0)
            {
                DefinitionArc dimDomArc; Locator locator; HycDomain hycDomain = null;
                for (int Index = 0; Index < defArcList.Count; Index++)
                {
                    dimDomArc = defArcList[Index];
                    if (!string.Equals(dimDomArc.Use, ARC_USE_PROHOBIT_STRING, StringComparison.Ordinal))
                    {
                        hashCodeGen = HashCodeGenerator.GetHashFromComplex(definitionLinkId, dimDomArc.To);
                        locator = FindLocator(GetFilteredIds(Keys_Locs_DefLinkId_Label, hashCodeGen), definitionLinkId, dimDomArc.To);
                        if (locator != null)
                        {
                            hycDomain = new HycDomain() { ArcRole = ArcRole.Dimension_Domain, Domain_Label = dimDomArc.To, Initial_Domain_Href = locator.Href, Href = GetHref(locator.Href), Domain_Title = locator.Title };
                            hycDimension.Domains.Add(hycDomain);
                            FillHycDomains(definitionLinkId, hycDomain);// Recursive Call
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Recursive step below a domain: each non-prohibited domain-member arc from the domain's
        /// label whose target has a locator adds a child with ArcRole Domain_Member, which is
        /// expanded next, depth first. Unlike FillHycElements, it follows only the exact label and
        /// not other locators of the same concept.
        /// </summary>
        void FillHycDomains(int definitionLinkId, HycDomain hycDomain)
        {
            if (hycDomain.ChildDomains == null)
                hycDomain.ChildDomains = new List<HycDomain>();
            int hashCodeGen = HashCodeGenerator.GetHashFromComplex(definitionLinkId, hycDomain.Domain_Label, ARC_ROLE_DOMAIN_MEMBER_STRING);
            List<DefinitionArc> defArcList = FindDefinitionArcs(GetFilteredIds(Keys_DefArcs_DefLinkId_From_ArcRole, hashCodeGen), definitionLinkId, hycDomain.Domain_Label, ARC_ROLE_DOMAIN_MEMBER_STRING);
            if (defArcList.Count > 0)
            {
                DefinitionArc defArcMember; Locator locator; HycDomain hycDomainMember = null;
                for (int Index = 0; Index < defArcList.Count; Index++)
                {
                    defArcMember = defArcList[Index];
                    if (!string.Equals(defArcMember.Use, ARC_USE_PROHOBIT_STRING, StringComparison.Ordinal))
                    {
                        hashCodeGen = HashCodeGenerator.GetHashFromComplex(definitionLinkId, defArcMember.To);
                        locator = FindLocator(GetFilteredIds(Keys_Locs_DefLinkId_Label, hashCodeGen), definitionLinkId, defArcMember.To);
                        if (locator != null)
                        {
                            hycDomainMember = new HycDomain() { ArcRole = ArcRole.Domain_Member, Domain_Label = defArcMember.To, Initial_Domain_Href = locator.Href, Href = GetHref(locator.Href), Domain_Title = locator.Title };
                            hycDomain.ChildDomains.Add(hycDomainMember);
                            FillHycDomains(definitionLinkId, hycDomainMember);// Recursive Call
                        }
                    }
                }
            }
        }
        #endregion Get Methods
        #region Set Methods
        /// <summary>
        /// Streams the file once with XmlTextReader and keeps a stack of open element names so each
        /// element knows its parent. definitionLink and roleRef are only taken directly under a
        /// name ending in "linkbase", and loc and definitionArc only directly under a name ending
        /// in "definitionLink". Prefixed names such as "link:linkbase" still match, and local names
        /// are compared ignoring case.
        /// </summary>
        void FillMembers()
        {
            Stack<string> elementStack = new Stack<string>();
            string parentName = string.Empty;
            using (XmlTextReader reader = new XmlTextReader(_definitionLinkPath))
            {
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        if (string.Equals(reader.LocalName, "definitionLink", StringComparison.OrdinalIgnoreCase))
                        {
                            // Peek reads the name of the parent element, which was pushed when
                            // that element was opened.
                            parentName = elementStack.Peek();
                            // An empty definitionLink is not stored, so no id is used for it and
                            // the next stored link takes that id.
                            if (parentName.EndsWith("linkbase", StringComparison.OrdinalIgnoreCase) && !reader.IsEmptyElement)// linkbase
                                FillDefinitionLinks(reader);
                        }
                        else if (string.Equals(reader.LocalName, "definitionArc", StringComparison.OrdinalIgnoreCase))// definitionArc
                        {
                            parentName = elementStack.Peek();
                            if (parentName.EndsWith("definitionLink", StringComparison.OrdinalIgnoreCase))
                                FillDefinitionArcs(reader);
                        }
                        else if (string.Equals(reader.LocalName, "loc", StringComparison.OrdinalIgnoreCase))// loc
                        {
                            parentName = elementStack.Peek();
                            if (parentName.EndsWith("definitionLink", StringComparison.OrdinalIgnoreCase))
                                FillLocators(reader);
                        }
                        else if (string.Equals(reader.LocalName, "roleRef", StringComparison.OrdinalIgnoreCase))// roleRef
                        {
                            parentName = elementStack.Peek();
                            if (parentName.EndsWith("linkbase", StringComparison.OrdinalIgnoreCase))
                                FillRoleRefs(reader);
                        }
                        // The Fill methods leave the reader on an attribute, so it must move back
                        // to the element before IsEmptyElement and Name are read.
                        if (reader.NodeType != XmlNodeType.Element)
                            reader.MoveToElement();
                        // Only elements with content are pushed, because empty elements produce no
                        // EndElement node that would pop them.
                        if (reader.MoveToContent() != XmlNodeType.EndElement && !reader.IsEmptyElement)
                            elementStack.Push(reader.Name);
                    }
                    else if (reader.NodeType == XmlNodeType.EndElement)
                    {
                        parentName = elementStack.Peek();
                        // The stack is popped only when the closing name matches its top,
                        // comparing qualified names ordinally.
                        if (string.Equals(reader.Name, parentName, StringComparison.Ordinal))
                            elementStack.Pop();
                    }
                }
            }
        }

        /// <summary>
        /// Registers a link under the next sequential id and makes it current, so every loc and
        /// definitionArc read until the next definitionLink belongs to it. Only the type and role
        /// attributes are kept, and attribute names are matched by local name, ignoring prefix and
        /// case.
        /// </summary>
        void FillDefinitionLinks(XmlTextReader reader)
        {
            _currentDefinitionLink_Id = _definitionLinks.Count;
            DefinitionLink definitionLink = new DefinitionLink();
            for (int index = 0; index < reader.AttributeCount; index++)
            {
                reader.MoveToAttribute(index);
                if (string.Equals(reader.LocalName, "type", StringComparison.OrdinalIgnoreCase))
                    definitionLink.Type = reader.Value;
                else if (string.Equals(reader.LocalName, "role", StringComparison.OrdinalIgnoreCase))
                    definitionLink.Role = reader.Value;
            }
            _definitionLinks.Add(_currentDefinitionLink_Id, definitionLink);
        }
        /// <summary>
        /// Reads every attribute of an arc, stamps the arc with the current link id and stores it
        /// under the next sequential id. The id is reserved from Count before insertion, so
        /// SetDefinitionArcsHasContextElemnt can register it while attributes are still being read.
        /// </summary>
        void FillDefinitionArcs(XmlTextReader reader)
        {
            DefinitionArc definitionArc = new DefinitionArc();
            int nextIndex = _definitionArcs.Count;
            for (int index = 0; index < reader.AttributeCount; index++)
            {
                reader.MoveToAttribute(index);
                if (string.Equals(reader.LocalName, "type", StringComparison.OrdinalIgnoreCase))
                    definitionArc.Type = reader.Value;
                else if (string.Equals(reader.LocalName, "arcrole", StringComparison.OrdinalIgnoreCase))
                    definitionArc.ArcRole = reader.Value;
                else if (string.Equals(reader.LocalName, "from", StringComparison.OrdinalIgnoreCase))
                    definitionArc.From = reader.Value;
                else if (string.Equals(reader.LocalName, "to", StringComparison.OrdinalIgnoreCase))
                    definitionArc.To = reader.Value;
                else if (string.Equals(reader.LocalName, "title", StringComparison.OrdinalIgnoreCase))
                    definitionArc.Title = reader.Value;
                else if (string.Equals(reader.LocalName, "order", StringComparison.OrdinalIgnoreCase))
                    definitionArc.Order = reader.Value;
                else if (string.Equals(reader.LocalName, "contextelement", StringComparison.OrdinalIgnoreCase))
                {
                    definitionArc.ContextElement = reader.Value;
                    // Only a non-empty contextElement value marks the arc for the hypercube
                    // search; an empty attribute counts as absent.
                    if (!string.IsNullOrEmpty(definitionArc.ContextElement))
                        SetDefinitionArcsHasContextElemnt(nextIndex, _currentDefinitionLink_Id);
                }
                else if (string.Equals(reader.LocalName, "closed", StringComparison.OrdinalIgnoreCase))
                    definitionArc.Closed = reader.Value;
                else if (string.Equals(reader.LocalName, "targetRole", StringComparison.OrdinalIgnoreCase))
                    definitionArc.TargetRole = reader.Value;
                else if (string.Equals(reader.LocalName, "use", StringComparison.OrdinalIgnoreCase))
                    definitionArc.Use = reader.Value;
                else if (string.Equals(reader.LocalName, "priority", StringComparison.OrdinalIgnoreCase))
                    definitionArc.Priority = reader.Value;
            }
            definitionArc.DefinitionLink_Id = _currentDefinitionLink_Id;
            _definitionArcs.Add(nextIndex, definitionArc);
            // Registers the arc under three composite keys: link plus type plus arc role, link
            // plus From plus arc role, and link plus arc role.
            SetDefinitionArcsSerachKeys(nextIndex, definitionArc, _currentDefinitionLink_Id);
        }

        /// <summary>
        /// Each key follows the same pattern: the id is appended to an existing bucket unless it is
        /// already there, or a new bucket holding only this id is created.
        /// </summary>
        void SetDefinitionArcsSerachKeys(int definitionArcIndex, DefinitionArc definitionArc, int definitionLink_Id)
        {
            int hashCodeGen = HashCodeGenerator.GetHashFromComplex(definitionLink_Id, definitionArc.Type, definitionArc.ArcRole);
            List<int> definitionArcIndexes;            
            if (Keys_DefArcs_DefLinkId_Type_ArcRole.TryGetValue(hashCodeGen, out definitionArcIndexes))
            {
                if (!definitionArcIndexes.Contains(definitionArcIndex))
                    definitionArcIndexes.Add(definitionArcIndex);
            }
            else
                Keys_DefArcs_DefLinkId_Type_ArcRole.Add(hashCodeGen, new List<int>() { definitionArcIndex });
            definitionArcIndexes = null;
            hashCodeGen = HashCodeGenerator.GetHashFromComplex(definitionLink_Id, definitionArc.From, definitionArc.ArcRole);
            if (Keys_DefArcs_DefLinkId_From_ArcRole.TryGetValue(hashCodeGen, out definitionArcIndexes))
            {
                if (!definitionArcIndexes.Contains(definitionArcIndex))
                    definitionArcIndexes.Add(definitionArcIndex);
            }
            else
                Keys_DefArcs_DefLinkId_From_ArcRole.Add(hashCodeGen, new List<int>() { definitionArcIndex });
            definitionArcIndexes = null;
            hashCodeGen = HashCodeGenerator.GetHashFromComplex(definitionLink_Id, definitionArc.ArcRole);
            if (Keys_DefArcs_DefLinkId_ArcRole.TryGetValue(hashCodeGen, out definitionArcIndexes))
            {
                if (!definitionArcIndexes.Contains(definitionArcIndex))
                    definitionArcIndexes.Add(definitionArcIndex);
            }
            else
                Keys_DefArcs_DefLinkId_ArcRole.Add(hashCodeGen, new List<int>() { definitionArcIndex });            
        }

        /// <summary>
        /// Keyed by link id alone, so all contextElement arcs of a link share one bucket, in
        /// document order.
        /// </summary>
        void SetDefinitionArcsHasContextElemnt(int definitionArcIndex, int definitionLink_Id)
        {
            int hashCodeGen = HashCodeGenerator.GetHashFromInt(definitionLink_Id);
            List<int> definitionArcIndexes;
            if (Keys_DefArcs_DefLinkId_ContextElement.TryGetValue(hashCodeGen, out definitionArcIndexes))
            {
                if (!definitionArcIndexes.Contains(definitionArcIndex))
                    definitionArcIndexes.Add(definitionArcIndex);
            }
            else
                Keys_DefArcs_DefLinkId_ContextElement.Add(hashCodeGen, new List<int>() { definitionArcIndex });
        }

        /// <summary>
        /// Registers a locator under link plus label, for exact label lookups, and under the link
        /// id alone, for href suffix searches.
        /// </summary>
        void SetLocatorsSearchKeys(int locatorIndex, Locator locator, int definitionLink_Id)
        {
            int hashCodeGen = HashCodeGenerator.GetHashFromComplex(definitionLink_Id, locator.Label);
            List<int> locatorIndexes;            
            if (Keys_Locs_DefLinkId_Label.TryGetValue(hashCodeGen, out locatorIndexes))
            {
                if (!locatorIndexes.Contains(locatorIndex))
                    locatorIndexes.Add(locatorIndex);
            }
            else
                Keys_Locs_DefLinkId_Label.Add(hashCodeGen, new List<int>() { locatorIndex });
            locatorIndexes = null;
            hashCodeGen = HashCodeGenerator.GetHashFromInt(definitionLink_Id);
            if (Keys_Locs_DefLinkId.TryGetValue(hashCodeGen, out locatorIndexes))
            {
                if (!locatorIndexes.Contains(locatorIndex))
                    locatorIndexes.Add(locatorIndex);
            }
            else
                Keys_Locs_DefLinkId.Add(hashCodeGen, new List<int>() { locatorIndex }); 
        }
        /// <summary>
        /// Role references are keyed by role URI alone, because roleRef elements are read under the
        /// linkbase rather than inside a definitionLink.
        /// </summary>
        void SetRoleRefsSearchKeys(int roleRefIndex, RoleRef roleRef)
        {
            int hashCodeGen = HashCodeGenerator.GetHashFromString(roleRef.RoleURI);
            List<int> roleRefIndexes;            
            if (Keys_RoleRefs_RoleURI.TryGetValue(hashCodeGen, out roleRefIndexes))
            {
                if (!roleRefIndexes.Contains(roleRefIndex))
                    roleRefIndexes.Add(roleRefIndex);
            }
            else
                Keys_RoleRefs_RoleURI.Add(hashCodeGen, new List<int>() { roleRefIndex });            
        }
        /// <summary>
        /// Stores the roleURI, type and href attributes of a roleRef under the next sequential id
        /// and indexes it by role URI.
        /// </summary>
        void FillRoleRefs(XmlTextReader reader)
        {
            RoleRef roleRef = new RoleRef();
            int nextIndex = _roleRefs.Count;
            for (int index = 0; index < reader.AttributeCount; index++)
            {
                reader.MoveToAttribute(index);
                if (string.Equals(reader.LocalName, "roleURI", StringComparison.OrdinalIgnoreCase))
                    roleRef.RoleURI = reader.Value;
                else if (string.Equals(reader.LocalName, "type", StringComparison.OrdinalIgnoreCase))
                    roleRef.Type = reader.Value;
                else if (string.Equals(reader.LocalName, "href", StringComparison.OrdinalIgnoreCase))
                    roleRef.Href = reader.Value;
            }
            _roleRefs.Add(nextIndex, roleRef);
            SetRoleRefsSearchKeys(nextIndex, roleRef);
        }

        /// <summary>
        /// Stores a locator's type, href, label and title, assigns it to the current link through
        /// Parent_Id, and indexes it.
        /// </summary>
        void FillLocators(XmlTextReader reader)
        {
            Locator locator = new Locator();
            int nextIndex = _locators.Count;
            for (int index = 0; index < reader.AttributeCount; index++)
            {
                reader.MoveToAttribute(index);
                if (string.Equals(reader.LocalName, "type", StringComparison.OrdinalIgnoreCase))
                    locator.Type = reader.Value;
                else if (string.Equals(reader.LocalName, "href", StringComparison.OrdinalIgnoreCase))
                    locator.Href = reader.Value;
                else if (string.Equals(reader.LocalName, "label", StringComparison.OrdinalIgnoreCase))
                    locator.Label = reader.Value;
                else if (string.Equals(reader.LocalName, "title", StringComparison.OrdinalIgnoreCase))
                    locator.Title = reader.Value;
            }
            locator.Parent_Id = _currentDefinitionLink_Id;
            _locators.Add(nextIndex, locator);
            SetLocatorsSearchKeys(nextIndex, locator, _currentDefinitionLink_Id);
        }
        #endregion Set Methods
        /// <summary>
        /// Empties every dictionary and index and resets the current link id to 0, returning to the
        /// state of a new instance so the next read numbers ids from 0 again.
        /// </summary>
        void ReInitMembers()
        {
            Keys_DefArcs_DefLinkId_Type_ArcRole.Clear();
            Keys_DefArcs_DefLinkId_From_ArcRole.Clear();
            Keys_DefArcs_DefLinkId_ArcRole.Clear();
            Keys_DefArcs_DefLinkId_ContextElement.Clear();
            Keys_Locs_DefLinkId_Label.Clear();
            Keys_Locs_DefLinkId.Clear();
            Keys_RoleRefs_RoleURI.Clear();
            _definitionLinks.Clear();
            _definitionArcs.Clear();
            _locators.Clear();
            _roleRefs.Clear();
            _currentDefinitionLink_Id = 0;
            _needReInit = false;
        }
        #region Dispose Methods
        /// <summary>
        /// Only clears in-memory state; the using block in FillMembers has already closed the
        /// XmlTextReader.
        /// </summary>
        public void Dispose()
        {
            ReInitMembers();
        }
        #endregion Dispose Methods
        #endregion Methods
    }
}
