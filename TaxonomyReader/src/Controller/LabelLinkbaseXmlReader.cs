using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using TaxonomyReader.Model.XmlObject;

namespace TaxonomyReader.Controller
{
    /// <summary>
    /// Reads one label linkbase: each labelArc that is not prohibited joins the concepts of its
    /// "from" locators to the label resources of its "to" label in the same link.
    /// </summary>
    internal class LabelLinkbaseXmlReader : LinkbaseXmlReaderBase, IDisposable
    {
        static readonly XNamespace Link = "http://www.xbrl.org/2003/linkbase";
        static readonly XNamespace XLink = "http://www.w3.org/1999/xlink";

        readonly string _labelLinkPath;
        readonly List<Locator> _locators = new List<Locator>();
        readonly List<LabelArc> _labelArcs = new List<LabelArc>();
        readonly List<LabelElement> _labelElements = new List<LabelElement>();

        internal LabelLinkbaseXmlReader(string labelLinkPath)
        {
            _labelLinkPath = labelLinkPath;
        }

        internal LabelLinkbaseBO ReadLabelLinkbase()
        {
            FillMembers();
            var result = new LabelLinkbaseBO { Labels = new List<LabelBO>() };
            // Locators and labels are looked up by link index and xlink label together, so a label
            // reused in two labelLink elements only joins arcs of its own link. A key with no
            // entry gives an empty sequence, so an arc naming an unknown label adds nothing.
            var locators = _locators.ToLookup(l => Tuple.Create(l.Parent_Id, l.Label));
            var labels = _labelElements.ToLookup(l => Tuple.Create(l.LabelLink_Id, l.Label));
            // An arc without a use attribute has Use equal to the empty string and is kept; only
            // the prohibit value drops it.
            foreach (LabelArc arc in _labelArcs.Where(a => a.Use != ARC_USE_PROHOBIT_STRING))
            {
                // Every from-locator is paired with every to-label, so one arc can yield several
                // LabelBO entries, and the same text can appear more than once.
                foreach (Locator locator in locators[Tuple.Create(arc.LabelLink_Id, arc.From)])
                {
                    foreach (LabelElement label in labels[Tuple.Create(arc.LabelLink_Id, arc.To)])
                    {
                        result.Labels.Add(new LabelBO { Href = GetHref(locator.Href), LabelRole = label.Role, Lang = label.Lang, Label = label.Text });
                    }
                }
            }
            return result;
        }

        void FillMembers()
        {
            XDocument doc;
            var readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
            using (XmlReader reader = XmlReader.Create(_labelLinkPath, readerSettings))
            {
                doc = XDocument.Load(reader);
            }
            // The index counts labelLink elements in document order and is the only thing tying
            // locators, arcs and labels to their link, so it must be set on all three before it is
            // incremented.
            int labelLinkId = 0;
            foreach (XElement labelLink in doc.Root.Elements(Link + "labelLink"))
            {
                foreach (XElement loc in labelLink.Elements(Link + "loc"))
                    _locators.Add(new Locator { Parent_Id = labelLinkId, Href = Attribute(loc, XLink + "href"), Label = Attribute(loc, XLink + "label") });
                foreach (XElement arc in labelLink.Elements(Link + "labelArc"))
                    _labelArcs.Add(new LabelArc { LabelLink_Id = labelLinkId, From = Attribute(arc, XLink + "from"), To = Attribute(arc, XLink + "to"), Use = Attribute(arc, "use") });
                foreach (XElement label in labelLink.Elements(Link + "label"))
                    _labelElements.Add(new LabelElement { LabelLink_Id = labelLinkId, Label = Attribute(label, XLink + "label"), Role = Attribute(label, XLink + "role"), Lang = Attribute(label, XNamespace.Xml + "lang"), Text = label.Value });
                labelLinkId++;
            }
        }

        static string Attribute(XElement element, XName name)
        {
            // A missing attribute becomes the empty string, never null, so the lookup keys and the
            // Use comparison never see null.
            return (string)element.Attribute(name) ?? string.Empty;
        }

        /// <summary>
        /// Only empties the lists; the document itself is released when FillMembers returns.
        /// </summary>
        public void Dispose()
        {
            _locators.Clear();
            _labelArcs.Clear();
            _labelElements.Clear();
        }
    }
}
