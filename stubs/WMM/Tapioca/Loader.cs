// Stand-in for the XBRL processor's taxonomy loader (WMM.Tapioca.Loader): one per program, it keeps
// the definition linkbases loaded so far and the local copies of taxonomy files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace WMM.Tapioca
{
    public class Loader
    {
        private static readonly Loader instance = new Loader();

        // Local copies by file name; a remote file of that name is read from here.
        private readonly Dictionary<string, string> localDocuments =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private Loader()
        {
        }

        public static Loader GetInstance()
        {
            return instance;
        }

        public List<TaxonomyRelDocument> ListLoadedTaxonomyRelDocument { get; set; } = new List<TaxonomyRelDocument>();

        /// <summary>
        /// Makes the file at path the copy served for any remote file of the same name. A path
        /// with no file behind it adds nothing.
        /// </summary>
        public void AddDocumentFromLocal(string path)
        {
            string fullPath = Path.GetFullPath(path);
            if (File.Exists(fullPath))
            {
                localDocuments[Path.GetFileName(fullPath)] = fullPath;
            }
        }

        /// <summary>
        /// True when the documents of dts, or of a DTS loaded from the entry point uri, are in
        /// ListLoadedTaxonomyRelDocument already.
        /// </summary>
        public bool IsAlreadyLoaded(string uri, Dts dts)
        {
            return ListLoadedTaxonomyRelDocument.Any(document => document != null && document.Dts != null
                && (document.Dts == dts || document.Dts.EntryPoints.Contains(uri)));
        }

        /// <summary>
        /// The stand-in keeps no dimensional constraints, so there is nothing to reload.
        /// </summary>
        public void ReLoadConstraints(List<LinkbaseArc> definitions, XmlDocument definitionDocument)
        {
        }

        /// <summary>
        /// The stand-in keeps its documents in memory only, so there is nothing to write.
        /// </summary>
        public void Serialize()
        {
        }

        internal string FindLocalDocument(Uri location)
        {
            string path;
            return localDocuments.TryGetValue(Path.GetFileName(location.AbsolutePath), out path) ? path : null;
        }
    }

    /// <summary>
    /// A definition linkbase of a DTS, held both as XmlDocument and as XDocument.
    /// </summary>
    public class TaxonomyRelDocument
    {
        /// <summary>
        /// The linkbase as XDocument; ToString gives the text to write back to FileLocation.
        /// </summary>
        public XDocument TableDefinition;

        internal TaxonomyRelDocument(Dts dts, XmlDocument document, Uri location)
        {
            Dts = dts;
            DefXmlDoc = document;
            TableDefinition = XDocument.Load(new XmlNodeReader(document));
            FileLocation = location.IsFile ? location.LocalPath : location.AbsoluteUri;
        }

        public XmlDocument DefXmlDoc { get; set; }

        public Dts Dts { get; set; }

        public string FileLocation { get; }

        /// <summary>
        /// Documents at the same location are the same document, whichever DTS loaded them.
        /// </summary>
        public override bool Equals(object obj)
        {
            TaxonomyRelDocument other = obj as TaxonomyRelDocument;
            return other != null && string.Equals(other.FileLocation, FileLocation, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(FileLocation);
        }
    }
}
