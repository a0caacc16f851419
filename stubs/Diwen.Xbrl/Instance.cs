// Stands in for the Diwen.Xbrl library (the customised build the converter was made with). Written
// from the converter's calls: the instance, and reading and writing it as an XBRL 2.1 file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using static Diwen.Xbrl.XbrlSyntax;

namespace Diwen.Xbrl
{
    /// <summary>
    /// An XBRL 2.1 instance document.
    /// </summary>
    public class Instance
    {
        private const string FootnoteRole = "http://www.xbrl.org/2003/role/footnote";
        private const string LinkRole = "http://www.xbrl.org/2003/role/link";
        private const string FactFootnoteArcrole = "http://www.xbrl.org/2003/arcrole/fact-footnote";

        public List<Fact> Facts { get; } = new List<Fact>();

        public ContextCollection Contexts { get; } = new ContextCollection();

        public UnitCollection Units { get; } = new UnitCollection();

        /// <summary>
        /// Prefixes of the instance beside the standard XBRL ones, declared on the root element.
        /// </summary>
        public XmlNamespaceManager Namespaces { get; } = new XmlNamespaceManager(new NameTable());

        public SchemaReference SchemaReference { get; set; }

        /// <summary>
        /// The reporting entity; a context without an entity is written with this one.
        /// </summary>
        public Entity Entity { get; set; }

        public FootNoteLink FootNoteLinkObj { get; set; }

        /// <summary>
        /// Kept as set. Checking a member's domain needs the taxonomy, which this stand-in does not
        /// read.
        /// </summary>
        public bool CheckExplicitMemberDomainExists { get; set; }

        /// <summary>
        /// Adds a fact of the concept "prefix:local", whose prefix is one of <see cref="Namespaces"/>.
        /// </summary>
        /// <param name="unitRef">The measure of one of <see cref="Units"/>; empty for no unit.</param>
        public Fact AddFact(Context context, string name, string unitRef, string decimals, string precision, string value, string id)
        {
            var prefix = Prefix(name);
            var unit = !string.IsNullOrEmpty(unitRef) && Units.Contains(unitRef) ? Units[unitRef] : null;
            var fact = new Fact(context, LocalName(name), unit, decimals, precision, value, Namespaces.LookupNamespace(prefix), prefix) { Id = id };
            Facts.Add(fact);
            return fact;
        }

        /// <summary>
        /// Writes the instance as an XBRL 2.1 file.
        /// </summary>
        public void ToFile(string path)
        {
            var prefixes = Standard.ToDictionary(s => s.Prefix, s => s.Namespace.NamespaceName);
            foreach (var p in Namespaces.GetNamespacesInScope(XmlNamespaceScope.Local).Where(p => p.Key != "" && !prefixes.ContainsKey(p.Key)))
            {
                prefixes.Add(p.Key, p.Value);
            }

            // "prefix:local" for a name in a namespace, declaring a prefix for the namespace when it
            // has none yet: the name's own prefix when that is free.
            string QName(string name, string ns)
            {
                var prefix = prefixes.FirstOrDefault(p => p.Value == ns).Key;
                if (prefix == null)
                {
                    prefix = Prefix(name);
                    for (var n = prefixes.Count; prefix == "" || prefixes.ContainsKey(prefix); n++)
                    {
                        prefix = "ns" + n;
                    }
                    prefixes.Add(prefix, ns);
                }
                return prefix + ":" + LocalName(name);
            }

            XElement Members(XName name, MemberContainer m)
            {
                if (m == null || m.ExplicitMembers.Count + m.TypedMembers.Count == 0)
                {
                    return null;
                }
                return new XElement(name,
                    m.ExplicitMembers.Select(x => new XElement(Xbrldi + "explicitMember",
                        new XAttribute("dimension", QName(x.Dimension.Name, x.Dimension.Namespace)), QName(x.Value.Name, x.Value.Namespace))),
                    m.TypedMembers.Select(t => new XElement(Xbrldi + "typedMember",
                        new XAttribute("dimension", QName(t.Dimension.Name, t.Dimension.Namespace)),
                        new XElement(XNamespace.Get(t.Domain.Namespace) + LocalName(t.Domain.Name), t.Value))));
            }

            // Fact prefixes are declared first, so the facts keep them in the file.
            foreach (var f in Facts)
            {
                QName(f.Metric.Name, f.Metric.Namespace);
            }

            var root = new XElement(Xbrli + "xbrl");
            if (SchemaReference != null)
            {
                root.Add(new XElement(Link + "schemaRef", new XAttribute(Xlink + "type", SchemaReference.Type), new XAttribute(Xlink + "href", SchemaReference.Value)));
            }
            foreach (var c in Contexts)
            {
                var entity = c.Entity ?? Entity;
                root.Add(new XElement(Xbrli + "context", new XAttribute("id", c.Id),
                    new XElement(Xbrli + "entity",
                        new XElement(Xbrli + "identifier", new XAttribute("scheme", entity.Identifier.Scheme), entity.Identifier.Value),
                        Members(Xbrli + "segment", entity.Segment)),
                    WritePeriod(c.Period),
                    Members(Xbrli + "scenario", c.Scenario)));
            }
            // Units of facts that are not among Units are written too, so every unitRef resolves.
            foreach (var u in Units.Concat(Facts.Select(f => f.Unit).Where(u => u != null)).GroupBy(u => u.Id).Select(g => g.First()))
            {
                var divide = u.Measure.Split('/');
                root.Add(new XElement(Xbrli + "unit", new XAttribute("id", u.Id), divide.Length == 2
                    ? new XElement(Xbrli + "divide", new XElement(Xbrli + "unitNumerator", WriteMeasures(divide[0])),
                        new XElement(Xbrli + "unitDenominator", WriteMeasures(divide[1])))
                    : (object)WriteMeasures(u.Measure)));
            }
            foreach (var f in Facts)
            {
                root.Add(new XElement(XNamespace.Get(f.Metric.Namespace) + f.ElementName,
                    new XAttribute("contextRef", f.Context.Id),
                    f.Unit == null ? null : new XAttribute("unitRef", f.Unit.Id),
                    string.IsNullOrEmpty(f.Decimals) ? null : new XAttribute("decimals", f.Decimals),
                    string.IsNullOrEmpty(f.Decimals) && !string.IsNullOrEmpty(f.Precision) ? new XAttribute("precision", f.Precision) : null,
                    string.IsNullOrEmpty(f.Id) ? null : new XAttribute("id", f.Id),
                    f.Value == null ? new XAttribute(Xsi + "nil", "true") : (object)f.Value));
            }
            var link = FootNoteLinkObj;
            if (link?.Locators != null && (link.Locators.Count > 0 || link.FootNotes.Count > 0))
            {
                root.Add(new XElement(Link + "footnoteLink", new XAttribute(Xlink + "type", "extended"), new XAttribute(Xlink + "role", LinkRole),
                    link.Locators.Where(l => l != null).Select(l => new XElement(Link + "loc", new XAttribute(Xlink + "type", "locator"),
                        new XAttribute(Xlink + "href", "#" + l.Id), new XAttribute(Xlink + "label", l.Label))),
                    link.FootNotes.Select(n => new XElement(Link + "footnote", new XAttribute(Xlink + "type", "resource"),
                        new XAttribute(Xlink + "label", n.Label), new XAttribute(Xlink + "role", FootnoteRole),
                        new XAttribute(XNamespace.Xml + "lang", n.Language), n.Value)),
                    link.FootNoteArcs.Select(a => new XElement(Link + "footnoteArc", new XAttribute(Xlink + "type", "arc"),
                        new XAttribute(Xlink + "arcrole", FactFootnoteArcrole),
                        new XAttribute(Xlink + "from", a.Loc_label), new XAttribute(Xlink + "to", a.Footnote_label)))));
            }
            foreach (var p in prefixes)
            {
                root.Add(new XAttribute(XNamespace.Xmlns + p.Key, p.Value));
            }
            new XDocument(new XDeclaration("1.0", "utf-8", null), root).Save(path);
        }

        private static XElement WritePeriod(Period p)
        {
            string Date(DateTime d) => d.ToString(d.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);

            if (p != null && p.Instant != DateTime.MinValue)
            {
                return new XElement(Xbrli + "period", new XElement(Xbrli + "instant", Date(p.Instant)));
            }
            if (p != null && p.EndDate != DateTime.MinValue)
            {
                return new XElement(Xbrli + "period", new XElement(Xbrli + "startDate", Date(p.StartDate)), new XElement(Xbrli + "endDate", Date(p.EndDate)));
            }
            return new XElement(Xbrli + "period", new XElement(Xbrli + "forever"));
        }

        private static IEnumerable<XElement> WriteMeasures(string measures)
        {
            return measures.Split('*').Select(m => new XElement(Xbrli + "measure", m));
        }

        /// <summary>
        /// Reads an XBRL 2.1 instance file: contexts, units, facts (tuples are left out), the
        /// namespace prefixes of the root element and the footnote links, joined into one.
        /// </summary>
        /// <param name="unused">Callers pass false; it changes nothing here.</param>
        public static Instance FromFile(string path, bool unused)
        {
            var root = XDocument.Load(path).Root;
            var instance = new Instance();
            foreach (var a in root.Attributes().Where(a => a.Name.Namespace == XNamespace.Xmlns && a.Name.LocalName != "xml"))
            {
                instance.Namespaces.AddNamespace(a.Name.LocalName, a.Value);
            }
            var schemaRef = root.Element(Link + "schemaRef");
            if (schemaRef != null)
            {
                instance.SchemaReference = new SchemaReference((string)schemaRef.Attribute(Xlink + "type"), (string)schemaRef.Attribute(Xlink + "href"));
            }

            var contexts = new Dictionary<string, Context>();
            foreach (var e in root.Elements(Xbrli + "context"))
            {
                var entity = e.Element(Xbrli + "entity");
                var identifier = entity.Element(Xbrli + "identifier");
                var segment = entity.Element(Xbrli + "segment");
                var scenario = e.Element(Xbrli + "scenario");
                var context = new Context
                {
                    Id = (string)e.Attribute("id"),
                    Entity = new Entity((string)identifier.Attribute("scheme"), identifier.Value.Trim())
                    {
                        Segment = segment == null ? null : new Segment(instance).ReadMembers<Segment>(segment)
                    },
                    Period = ReadPeriod(e.Element(Xbrli + "period")),
                    Scenario = scenario == null ? null : new Scenario(instance).ReadMembers<Scenario>(scenario)
                };
                contexts[context.Id] = instance.Contexts.Add(context);
            }
            var first = instance.Contexts.FirstOrDefault()?.Entity;
            instance.Entity = first == null ? null : new Entity(first.Identifier.Scheme, first.Identifier.Value);

            var units = new Dictionary<string, Unit>();
            foreach (var e in root.Elements(Xbrli + "unit"))
            {
                var divide = e.Element(Xbrli + "divide");
                var measure = divide == null ? ReadMeasures(e)
                    : ReadMeasures(divide.Element(Xbrli + "unitNumerator")) + "/" + ReadMeasures(divide.Element(Xbrli + "unitDenominator"));
                if (!instance.Units.Contains(measure))
                {
                    instance.Units.Add(new Unit((string)e.Attribute("id"), measure));
                }
                units[(string)e.Attribute("id")] = instance.Units[measure];
            }

            foreach (var e in root.Elements().Where(e => e.Attribute("contextRef") != null))
            {
                var unitRef = (string)e.Attribute("unitRef");
                instance.Facts.Add(new Fact(contexts[(string)e.Attribute("contextRef")], e.Name.LocalName, unitRef == null ? null : units[unitRef],
                    (string)e.Attribute("decimals"), (string)e.Attribute("precision"), (string)e.Attribute(Xsi + "nil") == "true" ? null : e.Value,
                    e.Name.NamespaceName, e.GetPrefixOfNamespace(e.Name.Namespace))
                {
                    Id = (string)e.Attribute("id")
                });
            }

            var links = root.Elements(Link + "footnoteLink").ToList();
            if (links.Count > 0)
            {
                var link = new FootNoteLink();
                link.Create();
                foreach (var l in links)
                {
                    foreach (var e in l.Elements(Link + "loc"))
                    {
                        var href = (string)e.Attribute(Xlink + "href");
                        link.Locators.Add(new Loc { FootNoteLink = link, Id = href.Substring(href.IndexOf('#') + 1), Label = (string)e.Attribute(Xlink + "label") });
                    }
                    foreach (var e in l.Elements(Link + "footnote"))
                    {
                        link.FootNotes.Add(new FootNote
                        {
                            FootNoteLink = link,
                            Label = (string)e.Attribute(Xlink + "label"),
                            Value = e.Value,
                            Language = (string)e.Attribute(XNamespace.Xml + "lang")
                        });
                    }
                    foreach (var e in l.Elements(Link + "footnoteArc"))
                    {
                        link.FootNoteArcs.Add(new FootNoteArc
                        {
                            FootNoteLink = link,
                            Loc_label = (string)e.Attribute(Xlink + "from"),
                            Footnote_label = (string)e.Attribute(Xlink + "to")
                        });
                    }
                }
                instance.FootNoteLinkObj = link;
                foreach (var f in instance.Facts.Where(f => f.Id != null))
                {
                    f.Locator = link.Locators.FirstOrDefault(l => l.Id == f.Id);
                }
            }
            return instance;
        }

        private static Period ReadPeriod(XElement period)
        {
            DateTime Date(string name) => DateTime.Parse(period.Element(Xbrli + name).Value.Trim(), CultureInfo.InvariantCulture);

            if (period.Element(Xbrli + "instant") != null)
            {
                return new Period(Date("instant"));
            }
            return period.Element(Xbrli + "endDate") != null ? new Period(Date("startDate"), Date("endDate")) : new Period();
        }

        /// <summary>
        /// The measures under an element, joined by "*"; measures of the standard namespaces get
        /// the standard prefix ("iso4217:RUB" whatever the file's prefix is).
        /// </summary>
        private static string ReadMeasures(XElement parent)
        {
            return string.Join("*", parent.Elements(Xbrli + "measure").Select(m =>
            {
                var name = Resolve(m, m.Value.Trim(), false);
                var standard = Standard.FirstOrDefault(s => s.Namespace.NamespaceName == name.Namespace).Prefix;
                return standard == null ? m.Value.Trim() : standard + ":" + name.Name;
            }));
        }
    }
}
