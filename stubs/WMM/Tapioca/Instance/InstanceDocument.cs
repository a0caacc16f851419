// Stand-in for the XBRL processor's instance (WMM.Tapioca.Instance.InstanceDocument): the contexts,
// units and facts of a loaded XBRL document, and the DTS of its schemaRef.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace WMM.Tapioca.Instance
{
    public class InstanceDocument
    {
        private Dts dts;

        /// <param name="xbrl">The loaded instance file.</param>
        /// <param name="resolver">Resolver for the taxonomy files.</param>
        /// <param name="loader">The converter passes its loader; the stand-in does not use it.</param>
        /// <param name="baseXsdIRI">Local copy of the entry point, loaded when the schemaRef cannot be.</param>
        /// <param name="cachedDts">DTS loaded before for this taxonomy; when given, nothing is loaded.</param>
        public InstanceDocument(XbrlDocument xbrl, XmlCachingResolver resolver, Loader loader, string baseXsdIRI, Dts cachedDts)
        {
            foreach (XmlElement element in xbrl.Document.DocumentElement.ChildNodes.OfType<XmlElement>())
            {
                if (element.NamespaceURI == XbrlDocument.XbrliNamespace && element.LocalName == "context")
                {
                    Contexts[element.GetAttribute("id")] = element;
                }
                else if (element.NamespaceURI == XbrlDocument.XbrliNamespace && element.LocalName == "unit")
                {
                    Units[element.GetAttribute("id")] = element;
                }
                else if (element.NamespaceURI != XbrlDocument.LinkNamespace)
                {
                    Items.Add(element);
                }
            }

            if (cachedDts != null)
            {
                Dts = cachedDts;
                return;
            }

            Dts loaded = new Dts(this) { Resolver = resolver };
            bool entryLoaded = false;
            foreach (Uri schemaRef in xbrl.SchemaRefs)
            {
                entryLoaded |= loaded.Load(schemaRef);
            }
            if (!entryLoaded && !string.IsNullOrEmpty(baseXsdIRI))
            {
                entryLoaded = loaded.Load(Dts.ToUri(baseXsdIRI));
            }
            if (!entryLoaded)
            {
                loaded.Errors.Insert(0, "Документ не ссылается на доступную схему таксономии (schemaRef)");
                throw new Exception("Не удалось загрузить таксономию документа:" + Environment.NewLine
                    + string.Join(Environment.NewLine, loaded.Errors));
            }
            Dts = loaded;
        }

        /// <summary>
        /// The DTS the checks use; it checks this instance.
        /// </summary>
        public Dts Dts
        {
            get { return dts; }
            private set
            {
                dts = value;
                if (value != null)
                {
                    value.Instance = this;
                }
            }
        }

        /// <summary>
        /// The facts and tuples at the top level of the document.
        /// </summary>
        internal List<XmlElement> Items { get; } = new List<XmlElement>();

        internal Dictionary<string, XmlElement> Contexts { get; } = new Dictionary<string, XmlElement>();

        internal Dictionary<string, XmlElement> Units { get; } = new Dictionary<string, XmlElement>();
    }
}
