// Stands in for the Diwen.Xbrl library (the customised build the converter was made with). Written
// from the converter's calls: scenario and segment with their dimension members.
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Diwen.Xbrl
{
    /// <summary>
    /// The dimension members of a scenario or a segment. Explicit members hold local names; typed
    /// members keep the prefix in the dimension and domain names ("p:name").
    /// </summary>
    public abstract class MemberContainer
    {
        private static readonly MemberContainer None = new Scenario(null);

        internal MemberContainer(Instance instance)
        {
            Instance = instance;
        }

        /// <summary>
        /// The instance whose namespace prefixes the added members' prefixes go into.
        /// </summary>
        internal Instance Instance { get; }

        public List<ExplicitMember> ExplicitMembers { get; } = new List<ExplicitMember>();

        public TypedMemberCollection TypedMembers { get; } = new TypedMemberCollection();

        /// <param name="dimension">"prefix:name" of the dimension.</param>
        /// <param name="member">"prefix:name" of the member.</param>
        public void AddExplicitMember(string dimension, string member, string dimensionNamespace, string memberNamespace)
        {
            Register(dimension, dimensionNamespace);
            Register(member, memberNamespace);
            ExplicitMembers.Add(new ExplicitMember(new XmlQualifiedName(XbrlSyntax.LocalName(dimension), dimensionNamespace),
                new XmlQualifiedName(XbrlSyntax.LocalName(member), memberNamespace)));
        }

        /// <param name="dimension">"prefix:name" of the dimension.</param>
        /// <param name="domain">"prefix:name" of the element that holds the value.</param>
        public void AddTypedMember(string dimension, string domain, string value, string dimensionNamespace, string domainNamespace)
        {
            Register(dimension, dimensionNamespace);
            Register(domain, domainNamespace);
            TypedMembers.Add(new TypedMember(new XmlQualifiedName(dimension, dimensionNamespace),
                new XmlQualifiedName(domain, domainNamespace), value));
        }

        private void Register(string name, string ns)
        {
            var prefix = XbrlSyntax.Prefix(name);
            if (Instance != null && prefix != "" && !string.IsNullOrEmpty(ns) && !Instance.Namespaces.HasNamespace(prefix))
            {
                Instance.Namespaces.AddNamespace(prefix, ns);
            }
        }

        internal T CopyTo<T>(T target) where T : MemberContainer
        {
            target.ExplicitMembers.AddRange(ExplicitMembers);
            target.TypedMembers.AddRange(TypedMembers);
            return target;
        }

        /// <summary>
        /// Same members in any order; a missing container counts as one without members.
        /// </summary>
        internal static bool SameMembers(MemberContainer a, MemberContainer b)
        {
            a = a ?? None;
            b = b ?? None;
            return a.ExplicitMembers.Count == b.ExplicitMembers.Count && a.TypedMembers.Count == b.TypedMembers.Count
                && a.ExplicitMembers.All(b.ExplicitMembers.Contains) && a.TypedMembers.All(b.TypedMembers.Contains);
        }

        internal static int MembersHash(MemberContainer c)
        {
            return c == null ? 0 : c.ExplicitMembers.Cast<object>().Concat(c.TypedMembers).Aggregate(0, (h, m) => h + m.GetHashCode());
        }

        /// <summary>
        /// Reads the explicitMember and typedMember elements under the given element.
        /// </summary>
        internal T ReadMembers<T>(XElement element) where T : MemberContainer
        {
            foreach (var e in element.Descendants())
            {
                if (e.Name.LocalName == "explicitMember")
                {
                    ExplicitMembers.Add(new ExplicitMember(XbrlSyntax.Resolve(e, (string)e.Attribute("dimension"), false),
                        XbrlSyntax.Resolve(e, e.Value.Trim(), false)));
                }
                else if (e.Name.LocalName == "typedMember" && e.Elements().FirstOrDefault() is XElement d)
                {
                    var prefix = d.GetPrefixOfNamespace(d.Name.Namespace);
                    TypedMembers.Add(new TypedMember(XbrlSyntax.Resolve(e, (string)e.Attribute("dimension"), true),
                        new XmlQualifiedName(string.IsNullOrEmpty(prefix) ? d.Name.LocalName : prefix + ":" + d.Name.LocalName, d.Name.NamespaceName),
                        d.Value));
                }
            }
            return (T)this;
        }

        /// <summary>
        /// Reads members from an XML fragment of a CSV file, for example
        /// &lt;xbrldi:explicitMember dimension="p:Axis"&gt;p:Member&lt;/xbrldi:explicitMember&gt;.
        /// The namespaces string holds the declarations of the fragment's prefixes as a schema root
        /// gives them: xmlns:p="uri" xmlns:q="uri2" ...; xbrli and xbrldi are known already.
        /// </summary>
        internal T Parse<T>(string fragment, string namespaces) where T : MemberContainer
        {
            var declarations = new Dictionary<string, string> { ["xbrli"] = XbrlSyntax.Xbrli.NamespaceName, ["xbrldi"] = XbrlSyntax.Xbrldi.NamespaceName };
            foreach (Match m in Regex.Matches(namespaces ?? "", "xmlns:([\\w.-]+)\\s*=\\s*(?:\"([^\"]*)\"|'([^']*)')"))
            {
                declarations[m.Groups[1].Value] = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
            }
            var wrapper = "<w " + string.Join(" ", declarations.Select(d => "xmlns:" + d.Key + "=\"" + SecurityElement.Escape(d.Value) + "\""))
                + ">" + fragment + "</w>";
            return ReadMembers<T>(XElement.Parse(wrapper));
        }
    }

    public class Scenario : MemberContainer
    {
        public Scenario(Instance instance) : base(instance)
        {
        }

        /// <summary>
        /// Parses the "Scenario" column of a CSV context file (format: see MemberContainer.Parse).
        /// </summary>
        public static Scenario GetObj(string fragment, string namespaces)
        {
            return new Scenario(null).Parse<Scenario>(fragment, namespaces);
        }
    }

    public class Segment : MemberContainer
    {
        public Segment(Instance instance) : base(instance)
        {
        }

        /// <summary>
        /// Parses the "Segment" column of a CSV context file (format: see MemberContainer.Parse).
        /// </summary>
        public static Segment getObj(string fragment, string namespaces)
        {
            return new Segment(null).Parse<Segment>(fragment, namespaces);
        }
    }

    /// <summary>
    /// An explicit dimension member; both names are local names with their namespace.
    /// </summary>
    public class ExplicitMember
    {
        internal ExplicitMember(XmlQualifiedName dimension, XmlQualifiedName value)
        {
            Dimension = dimension;
            Value = value;
        }

        public XmlQualifiedName Dimension { get; }

        public XmlQualifiedName Value { get; }

        public override bool Equals(object obj)
        {
            var other = obj as ExplicitMember;
            return other != null && Dimension == other.Dimension && Value == other.Value;
        }

        public override int GetHashCode()
        {
            return Dimension.GetHashCode() ^ Value.GetHashCode();
        }
    }

    /// <summary>
    /// A typed dimension member: dimension and domain names carry their prefix ("p:name"), the
    /// value is the text of the domain element. Prefixes take no part in equality.
    /// </summary>
    public class TypedMember
    {
        internal TypedMember(XmlQualifiedName dimension, XmlQualifiedName domain, string value)
        {
            Dimension = dimension;
            Domain = domain;
            Value = value;
        }

        public XmlQualifiedName Dimension { get; }

        public XmlQualifiedName Domain { get; }

        public string Value { get; }

        public override bool Equals(object obj)
        {
            var other = obj as TypedMember;
            return other != null && Value == other.Value
                && Dimension.Namespace == other.Dimension.Namespace && XbrlSyntax.LocalName(Dimension.Name) == XbrlSyntax.LocalName(other.Dimension.Name)
                && Domain.Namespace == other.Domain.Namespace && XbrlSyntax.LocalName(Domain.Name) == XbrlSyntax.LocalName(other.Domain.Name);
        }

        public override int GetHashCode()
        {
            return XbrlSyntax.LocalName(Dimension.Name).GetHashCode() ^ (Value?.GetHashCode() ?? 0);
        }
    }

    public class TypedMemberCollection : List<TypedMember>
    {
    }
}
