// Stand-in for the XBRL processor's resolver (WMM.Tapioca.XmlCachingResolver): fetches taxonomy
// files, keeping downloaded ones in a cache folder.
using System;
using System.IO;
using System.Xml;

namespace WMM.Tapioca
{
    public class XmlCachingResolver : XmlUrlResolver
    {
        private readonly bool useCache;
        private readonly string cacheDirectory;

        /// <param name="useCache">Whether remote files are read from and stored in cacheDirectory.</param>
        /// <param name="loader">The converter passes its loader; the stand-in does not use it.</param>
        /// <param name="cacheDirectory">Folder for copies of remote files, one subfolder per host.</param>
        public XmlCachingResolver(bool useCache, Loader loader, string cacheDirectory)
        {
            this.useCache = useCache;
            this.cacheDirectory = cacheDirectory;
        }

        public override object GetEntity(Uri absoluteUri, string role, Type ofObjectToReturn)
        {
            if (absoluteUri.IsFile)
            {
                return base.GetEntity(absoluteUri, role, ofObjectToReturn);
            }
            if (!useCache || string.IsNullOrEmpty(cacheDirectory))
            {
                return base.GetEntity(absoluteUri, role, ofObjectToReturn);
            }

            string cached = Path.Combine(cacheDirectory, absoluteUri.Host,
                absoluteUri.AbsolutePath.TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(cached))
            {
                // Downloaded into a temporary file first, so a broken download leaves no cache entry.
                Directory.CreateDirectory(Path.GetDirectoryName(cached));
                string partial = cached + ".part";
                using (Stream remote = (Stream)base.GetEntity(absoluteUri, role, typeof(Stream)))
                using (FileStream file = File.Create(partial))
                {
                    remote.CopyTo(file);
                }
                File.Move(partial, cached);
            }
            return File.OpenRead(cached);
        }

        internal XmlDocument Load(Uri location)
        {
            XmlReaderSettings settings = new XmlReaderSettings
            {
                XmlResolver = this,
                DtdProcessing = DtdProcessing.Ignore
            };
            XmlDocument document = new XmlDocument();
            using (XmlReader reader = XmlReader.Create(location.AbsoluteUri, settings))
            {
                document.Load(reader);
            }
            return document;
        }
    }
}
