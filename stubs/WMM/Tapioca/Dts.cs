// Stand-in for the XBRL processor's discoverable taxonomy set (WMM.Tapioca.Dts): the schemas and
// linkbases reached from an instance's schemaRef, read with System.Xml.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using WMM.Tapioca.Instance;

namespace WMM.Tapioca
{
    public class Dts
    {
        private const string SchemaNamespace = "http://www.w3.org/2001/XMLSchema";

        private readonly HashSet<string> visited = new HashSet<string>();
        private readonly HashSet<string> failed = new HashSet<string>();

        internal Dts(InstanceDocument instance)
        {
            Instance = instance;
        }

        /// <summary>
        /// True while every document discovered so far has loaded.
        /// </summary>
        public bool SchemaLoadedWithoutMistakes
        {
            get { return failed.Count == 0; }
        }

        internal ConceptCollection Concepts { get; } = new ConceptCollection();

        internal List<LinkbaseArc> Calculations { get; } = new List<LinkbaseArc>();

        /// <summary>
        /// The instance whose facts the checks read.
        /// </summary>
        internal InstanceDocument Instance { get; set; }

        internal XmlCachingResolver Resolver { get; set; }

        /// <summary>
        /// One line per document that could not be loaded.
        /// </summary>
        internal List<string> Errors { get; } = new List<string>();

        internal static Uri ToUri(string location)
        {
            Uri uri;
            return Uri.TryCreate(location, UriKind.Absolute, out uri) ? uri : new Uri(Path.GetFullPath(location));
        }

        /// <summary>
        /// Loads the set from entry, unless that was done already. Returns whether the entry
        /// document itself loaded.
        /// </summary>
        internal bool Load(Uri entry)
        {
            Discover(new Queue<Uri>(new[] { entry }));
            return !failed.Contains(entry.AbsoluteUri);
        }

        private void Discover(Queue<Uri> pending)
        {
            while (pending.Count > 0)
            {
                Uri location = pending.Dequeue();
                if (!visited.Add(location.AbsoluteUri))
                {
                    continue;
                }
                XmlDocument document;
                try
                {
                    document = Resolver.Load(location);
                }
                catch (Exception ex)
                {
                    failed.Add(location.AbsoluteUri);
                    Errors.Add(location.AbsoluteUri + ": " + ex.Message);
                    continue;
                }
                XmlElement root = document.DocumentElement;
                if (root.NamespaceURI == SchemaNamespace && root.LocalName == "schema")
                {
                    ReadSchema(document, location, pending);
                }
                else if (root.NamespaceURI == XbrlDocument.LinkNamespace && root.LocalName == "linkbase")
                {
                    ReadLinkbase(document, location, pending);
                }
            }
        }

        private void ReadSchema(XmlDocument document, Uri location, Queue<Uri> pending)
        {
            XmlElement root = document.DocumentElement;
            string targetNamespace = root.GetAttribute("targetNamespace");
            foreach (XmlElement child in root.ChildNodes.OfType<XmlElement>().Where(e => e.NamespaceURI == SchemaNamespace))
            {
                if (child.LocalName == "element" && child.HasAttribute("name"))
                {
                    Concepts.Add(new Concept(child.GetAttribute("id"), new XmlQualifiedName(child.GetAttribute("name"), targetNamespace)));
                }
                else if ((child.LocalName == "import" || child.LocalName == "include") && child.HasAttribute("schemaLocation"))
                {
                    pending.Enqueue(DocumentPart(location, child.GetAttribute("schemaLocation")));
                }
            }
            foreach (XmlElement linkbaseRef in document.GetElementsByTagName("linkbaseRef", XbrlDocument.LinkNamespace))
            {
                pending.Enqueue(DocumentPart(location, linkbaseRef.GetAttribute("href", XbrlDocument.XlinkNamespace)));
            }
        }

        private void ReadLinkbase(XmlDocument document, Uri location, Queue<Uri> pending)
        {
            foreach (XmlElement link in document.DocumentElement.ChildNodes.OfType<XmlElement>())
            {
                string type = link.GetAttribute("type", XbrlDocument.XlinkNamespace);
                if (type == "simple")
                {
                    // roleRef and arcroleRef point to the schemas that define the roles.
                    pending.Enqueue(DocumentPart(location, link.GetAttribute("href", XbrlDocument.XlinkNamespace)));
                    continue;
                }
                if (type != "extended")
                {
                    continue;
                }

                Dictionary<string, List<string>> locators = new Dictionary<string, List<string>>();
                List<XmlElement> arcs = new List<XmlElement>();
                foreach (XmlElement element in link.ChildNodes.OfType<XmlElement>())
                {
                    string elementType = element.GetAttribute("type", XbrlDocument.XlinkNamespace);
                    if (elementType == "locator")
                    {
                        string href = element.GetAttribute("href", XbrlDocument.XlinkNamespace);
                        pending.Enqueue(DocumentPart(location, href));
                        string label = element.GetAttribute("label", XbrlDocument.XlinkNamespace);
                        if (!locators.ContainsKey(label))
                        {
                            locators[label] = new List<string>();
                        }
                        locators[label].Add(href.Substring(href.IndexOf('#') + 1));
                    }
                    else if (elementType == "arc")
                    {
                        arcs.Add(element);
                    }
                }

                if (link.LocalName != "calculationLink")
                {
                    continue;
                }
                string role = link.GetAttribute("role", XbrlDocument.XlinkNamespace);
                foreach (XmlElement arc in arcs)
                {
                    List<string> from, to;
                    if (!locators.TryGetValue(arc.GetAttribute("from", XbrlDocument.XlinkNamespace), out from)
                        || !locators.TryGetValue(arc.GetAttribute("to", XbrlDocument.XlinkNamespace), out to))
                    {
                        continue;
                    }
                    decimal weight;
                    decimal.TryParse(arc.GetAttribute("weight"), NumberStyles.Float, CultureInfo.InvariantCulture, out weight);
                    foreach (string fromId in from)
                    {
                        foreach (string toId in to)
                        {
                            Calculations.Add(new LinkbaseArc(role, arc.GetAttribute("arcrole", XbrlDocument.XlinkNamespace),
                                fromId, toId, weight, arc.GetAttribute("use") == "prohibited"));
                        }
                    }
                }
            }
        }

        private static Uri DocumentPart(Uri baseUri, string href)
        {
            int fragment = href.IndexOf('#');
            return new Uri(baseUri, fragment < 0 ? href : href.Substring(0, fragment));
        }
    }

    /// <summary>
    /// The concepts of a DTS by id; an unknown id gives null.
    /// </summary>
    internal class ConceptCollection
    {
        private readonly Dictionary<string, Concept> byId = new Dictionary<string, Concept>();
        private readonly Dictionary<XmlQualifiedName, Concept> byName = new Dictionary<XmlQualifiedName, Concept>();

        public Concept this[string id]
        {
            get
            {
                Concept concept;
                return id != null && byId.TryGetValue(id, out concept) ? concept : null;
            }
        }

        internal void Add(Concept concept)
        {
            if (concept.Id != "")
            {
                byId[concept.Id] = concept;
            }
            byName[concept.Name] = concept;
        }

        internal Concept Find(XmlQualifiedName name)
        {
            Concept concept;
            return byName.TryGetValue(name, out concept) ? concept : null;
        }
    }

    /// <summary>
    /// A global element declared in a schema of the DTS.
    /// </summary>
    internal class Concept
    {
        internal Concept(string id, XmlQualifiedName name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }

        public XmlQualifiedName Name { get; }
    }

    /// <summary>
    /// One relationship of a calculation linkbase, between concept ids.
    /// </summary>
    internal class LinkbaseArc
    {
        internal LinkbaseArc(string role, string arcrole, string from, string to, decimal weight, bool prohibited)
        {
            Role = role;
            Arcrole = arcrole;
            From = from;
            To = to;
            Weight = weight;
            Prohibited = prohibited;
        }

        public string Role { get; }

        public string Arcrole { get; }

        public string From { get; }

        public string To { get; }

        public decimal Weight { get; }

        internal bool Prohibited { get; }
    }
}
