// Stand-in for the XBRL processor's document (WMM.Tapioca.XbrlDocument): an XBRL file loaded with
// System.Xml through the caching resolver.
using System;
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
        }

        /// <summary>
        /// Local name of the root element: "xbrl" for an instance.
        /// </summary>
        public string DocType { get; }

        internal Uri Location { get; }

        internal XmlDocument Document { get; }

        internal List<Uri> SchemaRefs { get; } = new List<Uri>();
    }
}
