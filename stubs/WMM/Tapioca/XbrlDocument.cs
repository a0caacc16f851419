// Stand-in for the XBRL processor's document (WMM.Tapioca.XbrlDocument): an XBRL file loaded with
// System.Xml through the caching resolver.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace WMM.Tapioca
{
    public class XbrlDocument
    {
        internal const string XbrliNamespace = "http://www.xbrl.org/2003/instance";
        internal const string LinkNamespace = "http://www.xbrl.org/2003/linkbase";
        internal const string XlinkNamespace = "http://www.w3.org/1999/xlink";

        /// <param name="owner">The converter passes null; the stand-in does not use it.</param>
        /// <param name="fileName">Path of the file to load.</param>
        /// <param name="unused1">The converter passes ""; the stand-in does not use it.</param>
        /// <param name="unused2">The converter passes ""; the stand-in does not use it.</param>
        /// <param name="resolver">Resolver that fetches the file and what it refers to.</param>
        public XbrlDocument(object owner, string fileName, string unused1, string unused2, XmlCachingResolver resolver)
        {
            Location = new Uri(Path.GetFullPath(fileName));
            Document = resolver.Load(Location);
            DocType = Document.DocumentElement.LocalName;

            foreach (XmlElement schemaRef in Document.DocumentElement.GetElementsByTagName("schemaRef", LinkNamespace))
            {
                SchemaRefs.Add(new Uri(Location, schemaRef.GetAttribute("href", XlinkNamespace)));
            }
            Taxonomy = new TaxonomyReference(SchemaRefs.Count > 0 ? SchemaRefs[0].AbsoluteUri : null);
        }

        /// <summary>
        /// Local name of the root element: "xbrl" for an instance.
        /// </summary>
        public string DocType { get; }

        /// <summary>
        /// Facts in the converter's own fact type. The stand-in reads facts as XML (see
        /// InstanceDocument) and builds none of that type, so this list stays empty.
        /// </summary>
        public IList Facts { get; } = new ArrayList();

        /// <summary>
        /// The taxonomy named by the document's first schemaRef.
        /// </summary>
        public TaxonomyReference Taxonomy { get; }

        internal Uri Location { get; }

        internal XmlDocument Document { get; }

        internal List<Uri> SchemaRefs { get; } = new List<Uri>();
    }

    public class TaxonomyReference
    {
        internal TaxonomyReference(string fullUri)
        {
            FullURI = fullUri;
        }

        /// <summary>
        /// The schemaRef's href made absolute against the document's location; null if the
        /// document has no schemaRef.
        /// </summary>
        public string FullURI { get; }
    }
}
