/*
 * Loads an XBRL taxonomy from local files into XsdBO objects. An entry schema's http address is
 * mapped to a local path through a catalog's rewriteURI table; the schema is read, then each
 * linkbase it references and each schema it imports. Every parsed schema and linkbase goes through
 * SerializeDeserialize, keyed by its local path plus PartPathTaxonomies, and a cached object is
 * used in place of parsing when one is found. Imports are walked depth first from the entry
 * schema, and a schema whose file name is already in the loaded tree is linked again instead of
 * read again. The calculation and hypercube helpers share the loc and arc tables kept in fields,
 * so a table must be set before the helpers that read it run. Progress goes out through
 * ActionDelegate and ProgressChanged, and a cancelled BackgroundWorker stops the load by throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.IO;
using System.Web;
using System.Xml;
using System.Xml.Linq;
using System.Windows.Forms;
using System.Reflection;
using TaxonomyReader.Controller;
using static TaxonomyReader.Controller.LinkbaseXmlReaderBase;

namespace TaxonomyReader
{
    /// <summary>
    /// One instance keeps the main schema of its last LoadEntireTaxonomy call and the tables of its
    /// last calculation read in fields, so concurrent loads on one instance would overwrite each
    /// other's state.
    /// </summary>
    public class TaxonomyLoader
    {
        /// <summary>
        /// Called as ActionDelegate("*", message, cancel flag, progress); while it is null, every
        /// status message is dropped.
        /// </summary>
        public UpdateActionTextDelegate ActionDelegate { get; set; }

        /// <summary>
        /// These four settings are static, so constructing any TaxonomyLoader replaces them for
        /// every other instance as well.
        /// </summary>
        internal static string DownloadFilesPath { get; set; }
        internal static string SerializedFilesPath { get; set; }
        /// <summary>
        /// Has the form "\" + folder + "\" + version + "\", for example "\tx\v1\". GetActualPath
        /// cuts each file path at this segment, and SerializeDeserialize receives it with every
        /// cache key.
        /// </summary>
        internal static string PartPathTaxonomies { get; set; }
        internal static string Version { get; set; }

        /// <summary>
        /// Accumulated progress, advanced by LoadEntireTaxonomy and HandleImports in fractions of
        /// the caller's step length; nothing here resets it, so the caller sets its starting value.
        /// </summary>
        private double _currentLoadTaxonomiesProgress;

        /// <summary>
        /// Invoked with a file path or name, a FileStatus and a percentage: 0 when a schema starts
        /// reading, 20 for each presentation linkbase and 80 for each label linkbase.
        /// </summary>
        public TaxonomyLoader.ProgressChangeDelegate ProgressChanged;
        public double CurrentLoadTaxonomiesProgress
        {
            get { return _currentLoadTaxonomiesProgress; }
            // Rounding happens on every assignment, so adding 0.1234567 to 0 stores 0.12346.
            set { _currentLoadTaxonomiesProgress = Math.Round(value, 5); }
        }

        /// <summary>
        /// Loc table of the linkbase being walked; ReadCalculationLinkbase replaces it, and the
        /// hypercube helpers search it by label within one definitionLink_id.
        /// </summary>
        private DataTable _mDtLoc;
        private SerializeDeserialize _mSrDr;
        /// <summary>
        /// Arc tables searched by the calculation and hypercube helpers. Several helpers set
        /// RowFilter on a default view, and a filter left by one call stays in place for the next
        /// reader of that view.
        /// </summary>
        private DataTable _mDtDefArc, _mDtCalArc, _mDtPresArc;
        private ProxySettings _mProxyObj;
        private XsdBO _mMainXsd;
        /// <summary>
        /// Maps each catalog uriStartString prefix to the local folder it is rewritten to; filled
        /// once by the constructor and read by ChangeHttpAddressesToLocalFromMetaInfo.
        /// </summary>
        private Dictionary<string, string> _metaInfoList = new Dictionary<string, string>();



        /// <summary>
        /// Stores the paths and the proxy, then builds the prefix map from the catalog, so the map
        /// exists before any load call.
        /// </summary>
        public TaxonomyLoader(string downloadFilesPath, string serializedFilesPath, ProxySettings proxObj, string version, string taxonomiesNameFolder, string catalogPath)
        {
            // ActionDelegate is cleared before SetMetaInfoList runs, so the catalog status message
            // sent during construction reaches no listener; a listener can only be attached after
            // the constructor returns.
            ActionDelegate = null;

            DownloadFilesPath = downloadFilesPath;
            SerializedFilesPath = serializedFilesPath;
            _mSrDr = new SerializeDeserialize();

            PartPathTaxonomies = "\\" + taxonomiesNameFolder + "\\" + version + "\\";
            Version = version;

            _mProxyObj = proxObj;

            SetMetaInfoList(version, taxonomiesNameFolder, catalogPath);
        }

        /// <summary>
        /// Shorthand that reports msg without requesting cancellation.
        /// </summary>
        private void OnActionDelegate(string msg, double? progress = null)
        {
            OnActionDelegate(msg, false, progress);
        }
        private void OnActionDelegate(string msg, bool lCancel, double? progress = null)
        {
            if (ActionDelegate != null)
                ActionDelegate("*", msg, lCancel, progress);
        }

        /// <summary>
        /// The catalog is looked up in the executable's folder, then taxonomiesNameFolder, then
        /// version, with catalogPath appended directly; catalogPath must therefore start with its
        /// own separator. A missing catalog leaves the prefix map empty.
        /// </summary>
        private void SetMetaInfoList(string version, string taxonomiesNameFolder, string catalogPath)
        {
            OnActionDelegate("Генерируются метассылки " + catalogPath);

            string CatalogPath = Path.GetDirectoryName(Application.ExecutablePath) + "\\" + taxonomiesNameFolder + "\\" + version + catalogPath;

            if (!File.Exists(CatalogPath)) return;

            XDocument doc;
            // DTD processing is ignored and no resolver is set, so loading the catalog fetches no
            // external DTD or entity.
            var readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
            using (XmlReader reader = XmlReader.Create(CatalogPath, readerSettings))
            {
                doc = XDocument.Load(reader);
            }

            // Only direct children of the root named rewriteURI are read. Matching is by local
            // name, so any namespace prefix is accepted.
            List<XElement> xElements = doc.Root.Elements().Where(xele => xele.Name.LocalName == "rewriteURI").ToList();

            foreach (var xElement in xElements)
            {
                try
                {
                    string httpAdress = xElement.Attributes().FirstOrDefault(a => a.Name.LocalName == "rewritePrefix").Value;

                    // Resolves rewritePrefix against the catalog's folder. Each pass moves one
                    // folder up and drops the first three characters of the prefix. Example: with
                    // a catalog in C:\app\tx\v1\cat and prefix "../../www/", the folder goes to
                    // C:\app\tx\v1 and then to C:\app\tx, leaving "www/", and the result is
                    // C:\app\tx\www\.
                    string actualPath = Path.GetDirectoryName(CatalogPath);
                    while (httpAdress.Contains("../"))
                    {
                        actualPath = Directory.GetParent(actualPath).FullName;
                        httpAdress = httpAdress.Substring(3, httpAdress.Length - 3);
                    }   
                    actualPath = Path.Combine(actualPath, httpAdress).Replace("/", "\\");

                    // A missing uriStartString or rewritePrefix attribute gives a null reference,
                    // and a repeated uriStartString makes Add throw. The empty catch skips that
                    // entry, so the first entry for a prefix wins.
                    _metaInfoList.Add(xElement.Attributes().FirstOrDefault(a => a.Name.LocalName == "uriStartString").Value, actualPath);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Loads the entry schema with all of its linkbases, then its import tree. The result is
        /// also kept in _mMainXsd, which the import search and SerializeSearchTree read.
        /// </summary>
        public XsdBO LoadEntireTaxonomy( string entryXSdPath, bool loadImportComplete, BackgroundWorker worker, double? progressStepLen = null)
        {
            // A path containing "http" anywhere goes through the catalog map. The map throws only
            // when the result still starts with "http".
            if (entryXSdPath.Contains("http"))
                entryXSdPath = ChangeHttpAddressesToLocalFromMetaInfo(entryXSdPath);

            if (progressStepLen.HasValue)
            {
                // Half of the step is added after the entry schema and the other half is shared
                // among its direct imports; a step of 10 adds 5 here and 5 across the imports.
                progressStepLen /= 2; //Т.к. 50% загружаются "Обработчик" и 50% "Обработка Импортов"
            }

            // The entry schema always gets its presentation, calculation and definition linkbases;
            // loadImportComplete decides this only for imported schemas.
            _mMainXsd = LoadTaxonomy(entryXSdPath, true, worker);
            if (progressStepLen != null)
            {
                CurrentLoadTaxonomiesProgress = CurrentLoadTaxonomiesProgress + progressStepLen.Value;
                OnActionDelegate("*", _currentLoadTaxonomiesProgress);
            }

            if (_mMainXsd.Imports != null)
            {
                HandleImports(_mMainXsd, loadImportComplete, worker, progressStepLen);
            }
            return _mMainXsd;
        }

        /// <summary>
        /// Depth-first search from xsd through ImportedXsds for a schema whose XsdName equals
        /// xsdName, returning null when none matches. Only the file name is compared, so two
        /// schemas with the same file name in different folders count as one.
        /// </summary>
        private XsdBO CheckTaxonomyLoaded(string xsdName, XsdBO xsd)
        {
            if (xsd.XsdName == xsdName)
                return xsd;
            if (xsd.ImportedXsds != null)
            {
                foreach (XsdBO x in xsd.ImportedXsds)
                {
                    XsdBO res = CheckTaxonomyLoaded(xsdName, x);
                    if (res != null)
                        return res;
                }
            }
            return null;
        }

        /// <summary>
        /// Reads each import of xsd that is not yet present under _mMainXsd, links it into
        /// xsd.ImportedXsds and recurses into it. An import that is already loaded is linked but
        /// not walked again, so each schema's imports are read once.
        /// </summary>
        public void HandleImports(XsdBO xsd, bool loadImportComplete, BackgroundWorker worker, double? stepLen = null)
        {
            double progressStepLenght = 0;
            if (xsd.Imports == null)
                return;
            int importsCount = xsd.Imports.Count; int currentImportNumber = 0;
            if (stepLen != null)
            {
                // Each direct import gets an equal share; a stepLen of 5 over 4 imports gives 1.25
                // each. Nested calls pass no stepLen, so deeper imports never move the progress.
                progressStepLenght = (stepLen.Value / importsCount);
            }

            foreach (ImportBO import in xsd.Imports)
            {
                StopLoadingIfUserCanceled(worker);
                // Imports of these core XBRL, XLink and reference namespaces are skipped, compared
                // after lowering case. Their share of progress is added after the loop.
                if (import.Namespace.ToLower() == "http://www.xbrl.org/2003/linkbase"
                    || import.Namespace.ToLower() == "http://www.xbrl.org/2003/instance"
                    || import.Namespace.ToLower() == "http://xbrl.org/2005/xbrldt"
                    || import.Namespace.ToLower() == "http://www.xbrl.org/2003/xlink"
                    || import.Namespace.ToLower() == "http://www.w3.org/1999/xlink"
                    || import.Namespace.ToLower() == "http://www.xbrl.org/2006/ref")
                {
                    continue;
                }
                // The lookup name is the last segment of SchemaLocation after backslashes become
                // slashes, so "core\a.xsd" and "../core/a.xsd" both give "a.xsd".
                string[] arr = import.SchemaLocation.Replace('\\', '/').Split('/');
                string xsdName = arr[arr.Length - 1];
                OnActionDelegate(xsdName);
                XsdBO temp = null;

                temp = CheckTaxonomyLoaded(xsdName, _mMainXsd);
                bool existed = false;
                if (temp == null)
                {
                    try
                    {
                        // SchemaLocation is resolved against import.ActualPath. Any failure
                        // propagates and ends the whole load.
                        temp = LoadTaxonomy(GetPathForFile(import.ActualPath, import.SchemaLocation), loadImportComplete, worker);
                    }
                    catch
                    {
                        throw;
                    }
                }
                else
                {
                    existed = true;
                }
                

                if (xsd.ImportedXsds == null)
                {
                    xsd.ImportedXsds = new List<XsdBO>();                    
                }

                // An import with HasError set marks the importing schema as well.
                if (temp != null && temp.HasError)
                {
                    xsd.HasError = true;
                }

                if (temp != null)
                {
                    xsd.ImportedXsds.Add(temp);
                    // Only newly read schemas are walked, so a schema reached a second time is not
                    // read again.
                    if (!existed)
                        HandleImports(temp, loadImportComplete, worker);
                }

                if (stepLen != null)
                {
                    currentImportNumber++;
                    CurrentLoadTaxonomiesProgress = CurrentLoadTaxonomiesProgress + progressStepLenght;
                    OnActionDelegate("*", _currentLoadTaxonomiesProgress);
                }
            }
            // Skipped namespaces never reach the counter, so their shares are added here. With 4
            // imports of which 1 was skipped, the loop adds 3 shares and this adds 1.25 × 1,
            // keeping the total at stepLen.
            if (stepLen != null && currentImportNumber < importsCount)
            {
                CurrentLoadTaxonomiesProgress = CurrentLoadTaxonomiesProgress + progressStepLenght * (importsCount - currentImportNumber);
                OnActionDelegate("*", _currentLoadTaxonomiesProgress);
            }
        }

        /// <summary>
        /// A null worker never cancels. Cancellation surfaces as a plain Exception, which the Read
        /// methods wrap and LoadTaxonomy records as FileInvalid before rethrowing.
        /// </summary>
        private static void StopLoadingIfUserCanceled(BackgroundWorker worker)
        {
            if (worker != null && worker.CancellationPending)
            {
                throw new Exception("Загрузка была прервана");
            }
        }

        /// <summary>
        /// Reads one schema from cache or file, then its label linkbases and, when loadAllLinkBases
        /// is true, its presentation, calculation and definition linkbases. Each linkbase is read
        /// from cache when present and written to cache after parsing. A failure marks xsd with an
        /// error and is rethrown, so the caller gets the exception rather than the object.
        /// </summary>
        public XsdBO LoadTaxonomy(string actualPath, bool loadAllLinkBases, BackgroundWorker worker)
        {
            var xsd = new XsdBO();
            try
            {
                // The display name is the last path segment. Backslashes split local paths;
                // slashes are used when there is no backslash or the path starts with "http". A
                // web path ending in /x/a.xsd gives "a.xsd".
                var a = actualPath.Split('\\');
                if (a.Length == 1)
                {
                    a = actualPath.Split('/');
                }

                if (actualPath.StartsWith("http"))
                {
                    a = actualPath.Split('/');
                }
                
                string fileName = a[a.Length - 1];
                OnActionDelegate(fileName);
                if (ProgressChanged != null) ProgressChanged(actualPath, FileStatus.Reading, 0);
                string schemaPath = GetActualPath(actualPath);

                // A null result counts as a cache miss. The cache entry is keyed by the resolved
                // local path, not by actualPath.
                object obj = _mSrDr.Deserialize(schemaPath, PartPathTaxonomies);
                StopLoadingIfUserCanceled(worker);
                if (obj == null)
                {
                    xsd = ReadTaxonomySchema(schemaPath, actualPath, worker);
                    // On a miss the path and name are set before serializing, so the cached copy
                    // already carries them; on a hit only ActualSchemaPath is refreshed.
                    xsd.ActualSchemaPath = schemaPath;
                    xsd.XsdName = fileName;

                    _mSrDr.Serialize(schemaPath, xsd, PartPathTaxonomies);
                }
                else
                {
                    xsd = (XsdBO)obj;
                    xsd.ActualSchemaPath = GetActualPath(actualPath);
                }
                var calcLinks = new List<string>();
                var presLinks = new List<string>();
                var defLinks = new List<string>();
                var labelLinks = new List<string>();
                var referenceLinks = new List<string>();
                // Linkbase hrefs are resolved against actualPath as given, then mapped to local
                // files. Link types other than the five listed are ignored.
                foreach (LinkBaseRefBO link in xsd.LinkbaseRefs)
                {
                    StopLoadingIfUserCanceled(worker);
                    var linkbasePath = GetPathForFile(actualPath, link.Href);
                    if (link.LinkBaseType == LinkBaseType.calculationLink)
                    {
                        calcLinks.Add(GetActualPath(linkbasePath));
                    }
                    else if (link.LinkBaseType == LinkBaseType.definitionLink)
                    {
                        defLinks.Add(GetActualPath(linkbasePath));
                    }
                    else if (link.LinkBaseType == LinkBaseType.labelLink)
                    {
                        labelLinks.Add(GetActualPath(linkbasePath));
                    }
                    else if (link.LinkBaseType == LinkBaseType.presentationLink)
                    {
                        presLinks.Add(GetActualPath(linkbasePath));
                    }
                    else if (link.LinkBaseType == LinkBaseType.referenceLink)
                    {
                        referenceLinks.Add(GetActualPath(linkbasePath));
                    }
                }

                // These lists are replaced on both the parsed and the cached path, so linkbases
                // always come from their own cache entries below and never from the cached schema.
                xsd.PresLink = new List<PresentationLinkbaseBO>();
                xsd.DefLink = new List<DefinitonLinkbaseBO>();
                xsd.LabLink = new List<LabelLinkbaseBO>();
                xsd.CalcLink = new List<CalculationLinkbaseBO>();

                string lF = "";
                string[] arrlF = null; //массив для пути в xsd
                // With loadAllLinkBases false, only the label linkbases below are read and the
                // other three lists stay empty.
                if (loadAllLinkBases)
                {
                if (presLinks.Count > 0)
                {
                    foreach (string link in presLinks)
                    {
                        StopLoadingIfUserCanceled(worker);
                        if (string.IsNullOrEmpty(link))
                            continue;
                        // A presentation linkbase name gets its parent folder as a prefix when the
                        // path has more than two segments, so C:\tx\sub\pre.xml is named
                        // "sub_pre.xml". The other linkbase kinds use the bare file name.
                        arrlF = link.Split('\\');
                        lF = arrlF[arrlF.Length - 1];
                        if (arrlF.Length > 2)
                        {
                            lF = arrlF[arrlF.Length - 2] + "_" + lF;
                        }
                        OnActionDelegate(lF);
                        if (ProgressChanged != null) ProgressChanged(lF, FileStatus.Reading, 20);
                        obj = _mSrDr.Deserialize(link, PartPathTaxonomies);
                        if (obj == null)
                        {
                            PresentationLinkbaseBO presLinkbase = ReadPresentationLinkbase(link, worker);
                            presLinkbase.LinkBaseName = lF;
                            lock (xsd)
                            {
                                xsd.PresLink.Add(presLinkbase);
                            }
                            _mSrDr.Serialize(link, presLinkbase, PartPathTaxonomies);
                        }
                        else
                        {
                            lock (xsd)
                            {
                                xsd.PresLink.Add((PresentationLinkbaseBO)obj);
                            }
                        }
                    }
                }

                if (calcLinks.Count > 0)
                {
                    foreach (string link in calcLinks)
                    {
                        StopLoadingIfUserCanceled(worker);
                        if (string.IsNullOrEmpty(link))
                            continue;
                        arrlF = link.Split('\\');
                        lF = arrlF[arrlF.Length - 1];
                        OnActionDelegate(lF);
                        obj = _mSrDr.Deserialize(link, PartPathTaxonomies);
                        if (obj == null)
                        {
                            CalculationLinkbaseBO calcLinkbase = ReadCalculationLinkbase(link, worker);
                            calcLinkbase.LinkBaseName = lF;
                            lock (xsd)
                            {
                                xsd.CalcLink.Add(calcLinkbase);
                            }
                            _mSrDr.Serialize(link, calcLinkbase, PartPathTaxonomies);
                        }
                        else
                        {
                            lock (xsd)
                            {
                                xsd.CalcLink.Add((CalculationLinkbaseBO)obj);
                            }
                        }
                    }
                }

                if (defLinks.Count > 0)
                {
                    foreach (string link in defLinks)
                    {
                        StopLoadingIfUserCanceled(worker);
                        if (string.IsNullOrEmpty(link))
                            continue;
                        arrlF = link.Split('\\');
                        lF = arrlF[arrlF.Length - 1];
                        OnActionDelegate(lF);
                        obj = _mSrDr.Deserialize(link, PartPathTaxonomies);
                        if (obj == null)
                        {
                            DefinitonLinkbaseBO definitionLinkbase = ReadDefinitionLinkbase(link, worker);
                            definitionLinkbase.LinkBaseName = lF;
                            lock (xsd)
                            {
                                xsd.DefLink.Add(definitionLinkbase);
                            }
                            _mSrDr.Serialize(link, definitionLinkbase, PartPathTaxonomies);
                        }
                        else
                        {
                            lock (xsd)
                            {
                                xsd.DefLink.Add((DefinitonLinkbaseBO)obj);
                            }
                        }
                    }
                }
                }


                if (labelLinks.Count > 0)
                {
                    foreach (string link in labelLinks)
                    {
                        StopLoadingIfUserCanceled(worker);
                        if (string.IsNullOrEmpty(link))
                            continue;
                        arrlF = link.Split('\\');
                        lF = arrlF[arrlF.Length - 1];
                        OnActionDelegate(lF);
                        if (ProgressChanged != null) ProgressChanged(lF, FileStatus.Reading, 80);
                        obj = _mSrDr.Deserialize(link, PartPathTaxonomies);
                        if (obj == null)
                        {
                            LabelLinkbaseBO labelLinkbase = ReadLabelLinkbase(link, worker);
                            labelLinkbase.LinkBaseName = lF;
                            lock (xsd)
                            {
                                xsd.LabLink.Add(labelLinkbase);
                            }
                            _mSrDr.Serialize(link, labelLinkbase, PartPathTaxonomies);
                        }
                        else
                        {
                            lock (xsd)
                            {
                                xsd.LabLink.Add((LabelLinkbaseBO)obj);
                            }
                        }
                    }
                }
            }
            catch (FileNotFoundException e)
            {
                // Only the exact messages "FileDownloadFailed" and "FileNotFound" set XsdErrors
                // here. The not-found exception from GetActualPath carries another message, so it
                // is rethrown without marking xsd.
                if (xsd != null)
                {
                    if (e.Message == "FileDownloadFailed")
                    {
                        xsd.HasError = true;
                        xsd.XsdErrors = new XsdError { FileDownloadFailed = (e).FileName };
                    }
                    else if (e.Message == "FileNotFound")
                    {
                        xsd.HasError = true;
                        xsd.XsdErrors = new XsdError { FileNotFound = (e).FileName };
                    }
                }
                throw;
            }
            catch (Exception e)
            {
                // Any other failure is recorded as FileInvalid with its message, including
                // cancellation and the wrapped reader errors.
                if (xsd != null)
                {
                    xsd.HasError = true;
                    xsd.XsdErrors = new XsdError { FileInvalid = e.Message };
                }
                throw;
            }
            return xsd;
        }

        //Физическое местоположение файла
        private string GetActualPath(string xsdPath)
        {
            // Decoding turns escapes such as %20 into characters before the path is compared or
            // rebased.
            xsdPath = HttpUtility.UrlDecode(xsdPath);
            if (xsdPath.StartsWith("http"))
            {
                xsdPath = ChangeHttpAddressesToLocalFromMetaInfo(xsdPath);
            }
            if (xsdPath.StartsWith("http"))
            {
                string dPath = DownloadFilesPath;
                if (!Directory.Exists(dPath))
                {
                    Directory.CreateDirectory(dPath);
                }
                var a = xsdPath.Split('/');
                string fileName = a[a.Length - 1];

                if (!File.Exists(dPath + fileName))
                {
                    try
                    {
                        System.Net.IWebProxy defaultWebProxy = System.Net.WebRequest.DefaultWebProxy;
                        defaultWebProxy.Credentials = System.Net.CredentialCache.DefaultCredentials;
                        var webClient = new System.Net.WebClient { Proxy = defaultWebProxy };
                        if (_mProxyObj != null)
                        {
                            var proxy = new System.Net.WebProxy(_mProxyObj.Server + ":" + _mProxyObj.Port, true)
                            {
                                Credentials = new System.Net.NetworkCredential(
                                    _mProxyObj.Username, _mProxyObj.Password, _mProxyObj.Domain)
                            };
                            webClient.Proxy = proxy;
                        }
                        if (ProgressChanged != null) ProgressChanged(xsdPath, FileStatus.Downloading, 0);
                        webClient.DownloadFile(xsdPath, dPath + fileName);
                        if (ProgressChanged != null) ProgressChanged(xsdPath, FileStatus.Downloadcompleted, 100);

                        xsdPath = dPath + fileName;
                    }
                    catch
                    {
                        throw new FileNotFoundException("FileDownloadFailed", xsdPath);
                    }
                }
                else
                    xsdPath = dPath + fileName;
            }


            // Example: with PartPathTaxonomies "\tx\v1\", D:\copy\tx\v1\core\a.xsd becomes the
            // assembly folder plus \tx\v1\core\a.xsd. The match is case-sensitive and uses the
            // first occurrence.
            xsdPath = xsdPath.Replace('/', '\\');
            int index = xsdPath.IndexOf(PartPathTaxonomies);
            if (index < 0)
                throw new Exception("Невозможно найти файл в загружаемой таксономии" + xsdPath);

            // The base here is the executing assembly's folder, while SetMetaInfoList finds the
            // catalog under the folder of Application.ExecutablePath.
            string a2 = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + xsdPath.Substring(index);
            if (!File.Exists(a2))
            {
                throw new FileNotFoundException("Не найден файл схемы:" + a2, a2);
            }
            return a2;
        }


        /// <summary>
        /// Replaces the first catalog prefix the path starts with, in dictionary enumeration order,
        /// with its local folder, then turns every slash into a backslash. If prefix K maps to
        /// C:\t\www\, then K + "core/a.xsd" becomes C:\t\www\core\a.xsd. Replace swaps every
        /// occurrence of the prefix, not only the leading one.
        /// </summary>
        public string ChangeHttpAddressesToLocalFromMetaInfo(string xsdPath)
        {
            foreach (var meta in _metaInfoList)
            {
                if (xsdPath.StartsWith(meta.Key))
                {
                    xsdPath = xsdPath.Replace(meta.Key, meta.Value).Replace("/", "\\");
                    break;
                }
            }

            // An address left unmapped shows a modal error box and then throws, which stops the
            // whole load. A path that only contains "http" further in is returned unchanged.
            if (xsdPath.StartsWith("http"))
            {
                MessageBox.Show("Файл " + xsdPath + " ссылается на внешний ресурс.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                throw new Exception("Таксономия не укомплектована полностью или не правильно сконфигурирована, имеются ссылки на внешние ресурсы."); //// ---- Остановка потомучто файл на внешнем ресурсе с http преффиксом, а нужно с каталога локального
            }
            
            return xsdPath;
        }

        /// <summary>
        /// Resolves relativePath against taxonomyPath. An absolute http reference or a null base
        /// returns relativePath unchanged; a web base gives an absolute address and a local base
        /// gives a local path. Example: base C:\t\core\a.xsd with "../lab/l.xml" gives
        /// C:\t\lab\l.xml, because the base's file name is dropped before resolving.
        /// </summary>
        private string GetPathForFile(string taxonomyPath, string relativePath)
        {
            if (relativePath.StartsWith("http"))
                return relativePath;

            if (taxonomyPath == null)
                return relativePath;

            if (taxonomyPath.StartsWith("http"))
            {
                Uri baseUri = new Uri(new Uri(taxonomyPath), relativePath);
                return baseUri.AbsoluteUri;
            }
            else
            {
                Uri baseUri = new Uri(new Uri(taxonomyPath), relativePath);
                return baseUri.LocalPath;
            }
        }

        /// <summary>
        /// Parses one schema with XsdReader, passing GetTypeAttributesForElement as the callback
        /// that fills type facets. Every exception, cancellation included, is rethrown with the
        /// schema path in the message and the original as inner exception.
        /// </summary>
        public XsdBO ReadTaxonomySchema(string schemaPath, string actualPath, BackgroundWorker worker)
        {
            try
            {
                StopLoadingIfUserCanceled(worker);
                XsdReader xsdReader = new XsdReader();
                return xsdReader.ReadSchema(schemaPath, actualPath, GetTypeAttributesForElement);
            }
            catch (Exception e)
            {
                throw new Exception("Метод ReadTaxonomySchema, сериализация файла " + schemaPath, e);
            }
        }

        /// <summary>
        /// Walks every descendant of elements depth first: restriction sets Type from base, pattern
        /// sets Pattern and length sets Length. A later matching node overwrites an earlier one. A
        /// missing attribute or an unparsable length is ignored and leaves the previous value.
        /// </summary>
        private void GetTypeAttributesForElement(ElementBO temp, IEnumerable<XElement> elements)
        {
            foreach (XElement node in elements)
            {
                switch (node.Name.LocalName)
                {
                    case "restriction":
                        try
                        {
                            temp.Type = XsdReader.TypeOf(node.Attribute("base").Value);
                        }
                        catch { }
                        break;
                    case "pattern":
                        try
                        {
                            temp.Pattern = node.Attribute("value").Value;
                        }
                        catch { }
                        break;
                    case "length":
                        try
                        {
                            temp.Length = Int32.Parse(node.Attribute("value").Value);
                        }
                        catch { }
                        break;
                }

                GetTypeAttributesForElement(temp, node.Elements());
            }
        }

        /// <summary>
        /// The reader is disposed before returning, and any failure is rethrown wrapped with the
        /// file path.
        /// </summary>
        public LabelLinkbaseBO ReadLabelLinkbase(string labLinPath, BackgroundWorker worker)
        {
            try
            {
                StopLoadingIfUserCanceled(worker);
                LabelLinkbaseBO result = null;
                using (
                    var _labReader = new LabelLinkbaseXmlReader(labLinPath))
                {
                    result = _labReader.ReadLabelLinkbase();
                }
                return result;
            }
            catch (Exception e)
            {
                throw new Exception("Метод ReadLabelLinkbase, сериализация файла " + labLinPath, e);
            }
        }

        /// <summary>
        /// Same disposal and wrapping as ReadLabelLinkbase, for definition linkbases.
        /// </summary>
        public DefinitonLinkbaseBO ReadDefinitionLinkbase(string defLinPath, BackgroundWorker worker)
        {
            try
            {
                StopLoadingIfUserCanceled(worker);
                DefinitonLinkbaseBO result = null;
                using (
                    var _defReader = new DefinitonLinkbaseXmlReader(defLinPath))
                {
                    result = _defReader.ReadDefinitionLinkbase();
                }
                return result;
            }
            catch (Exception e)
            {
                throw new Exception("Метод ReadDefinitionLinkbase, сериализация файла " + defLinPath, e);
            }
        }

        /// <summary>
        /// Builds one hypercube: first its dimensions from the given arc view, then its primary
        /// element tree, and only then adds temp to hypercubes. Requires _mDtLoc and _mDtDefArc to
        /// hold the loc and definitionArc tables of the same linkbase.
        /// </summary>
        private void DefineCube(DataSet dsDefLin, int defLinkId, List<HyperCubeBO> hypercubes, HyperCubeBO temp, BackgroundWorker worker, IList mDtDefArcLocalDefaultView)
        {
            temp.Dimensions = GetDimensions(dsDefLin, worker, mDtDefArcLocalDefaultView);
            GetHycPrimaryElement(defLinkId, temp, worker);
            hypercubes.Add(temp);
        }

        private void GetHycPrimaryElement(int defLinkId, HyperCubeBO temp, BackgroundWorker worker)
        {
            // Clears any filter left on the arc view by earlier domain walks.
            _mDtDefArc.DefaultView.RowFilter = "";
            temp.HycPrimElement = new HycElement { Id_Label = temp.HypercubeDefinedOn };
            // The loc row is looked up by label within this definitionLink_id. When none is found,
            // the primary element keeps only its label and gets no children.
            DataRowView rowDefLoc = GetRowFromFilter(_mDtLoc,
                "definitionLink_id=" + defLinkId + " and label='" + temp.HycPrimElement.Id_Label + "'",
                "label", temp.HycPrimElement.Id_Label);
            if (rowDefLoc != null)
            {
                temp.HycPrimElement.Href = GetHref(rowDefLoc["href"].ToString());
                try
                {
                    temp.HycPrimElement.Id_Title = rowDefLoc["title"].ToString();
                }
                catch { }

                GetHycElements(temp.HycPrimElement, defLinkId, worker);
            }
        }

        /// <summary>
        /// Expects mDtDefArcLocalDefaultView already narrowed to the hypercube's dimension arcs.
        /// Arcs marked prohibit are skipped; when the use column is missing, the lookup throws, the
        /// empty catch swallows it and the arc is kept.
        /// </summary>
        private List<HycDimension> GetDimensions(DataSet dsDefLin, BackgroundWorker worker, IList mDtDefArcLocalDefaultView)
        {
            var results = new List<HycDimension>();
            foreach (DataRowView hDimDef in mDtDefArcLocalDefaultView)
            {
                try
                {
                    if (hDimDef["use"].ToString() == "prohibit")
                        continue;
                }
                catch { }

                int hycDefLink = Convert.ToInt32(hDimDef["definitionLink_id"]);
                var hycDim = new HycDimension();
                try
                {
                    // targetRole is read only when the column exists, because DataSet.ReadXml
                    // creates columns only for attributes found in the file.
                    if (hDimDef.Row.Table.Columns.Contains("targetRole"))
                    {
                        hycDim.TargetRoleRef = hDimDef["targetRole"].ToString();
                    }
                }
                catch { }
                hycDim.Dimension_Label = hDimDef["to"].ToString();
                var rowDimDef = GetRowFromFilter(_mDtLoc, "definitionLink_id=" + hycDefLink + " and label='" + hycDim.Dimension_Label + "'", "label", hycDim.Dimension_Label);
                // Href holds GetHref's result, while Initial_Dimension_Href keeps the raw loc
                // href.
                hycDim.Href = GetHref(rowDimDef["href"].ToString());
                hycDim.Initial_Dimension_Href = rowDimDef["href"].ToString();
                try
                {
                    hycDim.Dimension_Title = rowDimDef["title"].ToString();
                }
                catch { }
                hycDim.ArcRole = ArcRole.Hypercube_Dimension;
                results.Add(GetDomainsForDimension(dsDefLin, hycDefLink, hycDim, worker));
            }
            return results;
        }

        private HycDimension GetDomainsForDimension(DataSet dsDefLin, int hycDefLink, HycDimension hycDim, BackgroundWorker worker)
        {
            // The filter is set on _mDtDefArc's view, but the loop reads the definitionArc view of
            // dsDefLin, so both must be the same table for the filter to apply.
            _mDtDefArc.DefaultView.RowFilter = "from='" + hycDim.Dimension_Label + "' and arcrole='http://xbrl.org/int/dim/arcrole/dimension-domain' and definitionLink_id=" + hycDefLink;
            foreach (DataRowView dimDomDef in dsDefLin.Tables["definitionArc"].DefaultView)
            {
                StopLoadingIfUserCanceled(worker);
                try
                {
                    if (dimDomDef["use"].ToString() == "prohibit")
                        continue;
                }
                catch { }
                var hycDomain = new HycDomain { ArcRole = ArcRole.Dimension_Domain, Domain_Label = dimDomDef["to"].ToString() };
                var rowDomDef = GetRowFromFilter(_mDtLoc, "definitionLink_id=" + hycDefLink + " and label='" + hycDomain.Domain_Label + "'", "label", hycDomain.Domain_Label);
                hycDomain.Initial_Domain_Href = rowDomDef["href"].ToString();
                hycDomain.Href = GetHref(rowDomDef["href"].ToString());
                try
                {
                    hycDomain.Domain_Title = rowDomDef["title"].ToString();
                }
                catch { }
                if (hycDim.Domains == null)
                    hycDim.Domains = new List<HycDomain>();
                hycDim.Domains.Add(hycDomain);
                // Each domain is expanded into its member tree right after it is added.
                GetHycDomains(hycDefLink, hycDomain, worker);
            }
            return hycDim;
        }

        /// <summary>
        /// Builds the member tree under primEl. Every loc whose href ends with primEl.Href counts,
        /// so a concept located under several labels is matched by all of them. The domain-member
        /// arcs from any of those labels become children, and each child is walked recursively.
        /// </summary>
        private void GetHycElements(HycElement primEl, int defLinkId, BackgroundWorker worker)
        {
            var rowsDefLoc = GetRowsFromFilter_LikeEnd(_mDtLoc, "definitionLink_id=" + defLinkId + " and href LIKE '*" + primEl.Href + "'", "href", primEl.Href);
            string rowFilter = "";
            bool flag1 = true;
            HashSet<string> filterValue = new HashSet<string>();
            foreach (DataRowView rowDefLoc1 in rowsDefLoc)
            {
                if (!flag1)
                    rowFilter += " or ";
                // The labels are joined into one OR filter such as "from='a' or from='b' ", and
                // the same labels go into filterValue for GetRowsFromFilter.
                rowFilter += "from='" + rowDefLoc1["label"] + "' ";
                filterValue.Add(rowDefLoc1["label"].ToString());
                flag1 = false;
            }
            List<DataRowView> rowFromDefArc = GetRowsFromFilter(_mDtDefArc, rowFilter + " and arcrole='http://xbrl.org/int/dim/arcrole/domain-member' and definitionLink_id=" + defLinkId, "from", filterValue); 
            foreach (DataRowView row in rowFromDefArc)
            {
                StopLoadingIfUserCanceled(worker);
                try
                {
                    if (row["use"].ToString() == "prohibit")
                        continue;
                }
                catch { }
                if (primEl.Children == null)
                    primEl.Children = new List<HycElement>();
                var childEl = new HycElement { Id_Label = row["to"].ToString() };
                var rowDefLoc = GetRowFromFilter(_mDtLoc, "definitionLink_id=" + defLinkId + " and label='" + childEl.Id_Label + "'", "label", childEl.Id_Label);
                childEl.Href = GetHref(rowDefLoc["href"].ToString());
                try
                {
                    childEl.Id_Title = rowDefLoc["title"].ToString();
                }
                catch { }
                try
                {
                    childEl.Use = row["use"].ToString();
                }
                catch { }
                // Order is parsed with the current culture first; on failure the dot is replaced
                // by a comma and parsed again, so "1.5" under a comma-decimal culture still yields
                // 1.5. If both attempts fail, Order keeps its default.
                try 
                {
                    childEl.Order = Convert.ToDouble(row["order"]);
                }
                catch 
                {
                    try
                    {
                        childEl.Order = Convert.ToDouble(row["order"].ToString().Replace(".", ","));
                    }
                    catch{}
                }
                primEl.Children.Add(childEl);
                GetHycElements(childEl, defLinkId, worker);
            }
        }

        /// <summary>
        /// Recursively collects the domain-member children of hycDomain within one definition link,
        /// skipping prohibited arcs. Each child is added and fully expanded before the next
        /// sibling.
        /// </summary>
        private void GetHycDomains(int defHycLink, HycDomain hycDomain, BackgroundWorker worker)
        {
            _mDtDefArc.DefaultView.RowFilter = "from='" + hycDomain.Domain_Label + "' and definitionLink_id=" + defHycLink + " and  arcrole='http://xbrl.org/int/dim/arcrole/domain-member'";
            foreach (DataRowView domMemDef in _mDtDefArc.DefaultView)
            {
                StopLoadingIfUserCanceled(worker);
                try
                {
                    if (domMemDef["use"].ToString() == "prohibit")
                        continue;
                }
                catch { }

                var temp = new HycDomain { Domain_Label = domMemDef["to"].ToString() };
                var rowDomMemHyp = GetRowFromFilter(_mDtLoc, "definitionLink_id=" + defHycLink + " and label='" + temp.Domain_Label + "'", "label", temp.Domain_Label);
                temp.Initial_Domain_Href = rowDomMemHyp["href"].ToString();
                temp.Href = GetHref(rowDomMemHyp["href"].ToString());
                try
                {
                    temp.Domain_Title = rowDomMemHyp["title"].ToString();
                }
                catch { }
                temp.ArcRole = ArcRole.Domain_Member;
                if (hycDomain.ChildDomains == null)
                    hycDomain.ChildDomains = new List<HycDomain>();
                hycDomain.ChildDomains.Add(temp);
                GetHycDomains(defHycLink, temp, worker);
            }
        }

        /// <summary>
        /// Builds one tree per calculationLink. DataSet.ReadXml infers nesting columns such as
        /// calculationLink_id, which tie loc and arc rows to their link. The loc and arc tables are
        /// stored in _mDtLoc and _mDtCalArc for CreateCalculationArc. Errors are not wrapped here.
        /// </summary>
        public CalculationLinkbaseBO ReadCalculationLinkbase(string calcLinPath, BackgroundWorker worker)
        {
            var result = new CalculationLinkbaseBO();
            string[] arrlF = calcLinPath.Split('\\');
            // Href holds only the file name, the last backslash-separated segment.
            result.Href = arrlF[arrlF.Length - 1];
            result.CalculationLinks = new List<CalculationLinkBO>();
            var dsCalLin = new DataSet();
            var readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
            using (XmlReader reader = XmlReader.Create(calcLinPath, readerSettings))
            {
                dsCalLin.ReadXml(reader);
            }
            _mDtLoc = dsCalLin.Tables["loc"];
            _mDtCalArc = dsCalLin.Tables["calculationArc"];
            foreach (DataRow row in dsCalLin.Tables["calculationLink"].Rows)
            {
                StopLoadingIfUserCanceled(worker);
                int calLinkId = Convert.ToInt32(row["calculationLink_id"]);
                var temp = new CalculationLinkBO { ExtendedLinkRole = row["role"].ToString() };
                // Takes the first roleRef with a matching roleURI. The standard link role needs no
                // roleRef, so a role without one keeps a null Href.
                temp.Href = dsCalLin.Tables["roleRef"]?.Select("roleURI='" + temp.ExtendedLinkRole + "'").FirstOrDefault()?["href"].ToString();
                // Root detection: every "to" label in this link is collected, and the roots are
                // the distinct "from" labels that never appear as a "to". With arcs A→B and B→C
                // the targets are B and C, so only A becomes a root.
                _mDtCalArc.DefaultView.RowFilter = "calculationLink_id=" + calLinkId;
                var fromC = new List<string>();
                foreach (DataRowView calRow in _mDtCalArc.DefaultView)
                {
                    fromC.Add(calRow["to"].ToString());
                }
                var calList = new List<string>();

                foreach (DataRowView calRow in new DataView(_mDtCalArc, "from not in ('" + String.Join("','", fromC.Distinct().ToArray()) + "') and calculationLink_id=" + calLinkId, null, DataViewRowState.CurrentRows))
                {
                    calList.Add(calRow["from"].ToString());
                }
                temp.Calculations = new List<CalculationBO>();
                foreach (string cal in calList.Distinct())
                {
                    StopLoadingIfUserCanceled(worker);
                    var cBo = new CalculationBO { Element_Label = cal };
                    var rowCalLoc = GetRowFromFilter(_mDtLoc, "calculationLink_id=" + calLinkId + " and label='" + cBo.Element_Label + "'", "label", cBo.Element_Label);
                    cBo.Element_Href = GetHref(rowCalLoc["href"].ToString());
                    try
                    {
                        cBo.Element_Title = rowCalLoc["title"].ToString();
                    }
                    catch { }
                    CreateCalculationArc(cBo, calLinkId);
                    temp.Calculations.Add(cBo);
                }
                result.CalculationLinks.Add(temp);
            }
            return result;
        }

        /// <summary>
        /// Adds the summation-item children of cal within one calculation link and recurses into
        /// each one, so the whole subtree is built. Prohibited arcs are skipped; a missing use
        /// column is swallowed and the arc kept.
        /// </summary>
        private void CreateCalculationArc(CalculationBO cal, int calLinkId)
        {
            foreach (DataRowView row in new DataView(_mDtCalArc, "from='" + cal.Element_Label + "' and calculationLink_id=" + calLinkId + " and arcrole='http://www.xbrl.org/2003/arcrole/summation-item'", null, DataViewRowState.CurrentRows))
            {
                try
                {
                    if (row["use"].ToString() == ARC_USE_PROHOBIT_STRING)
                        continue;
                }
                catch { }

                var childCal = new CalculationBO { Element_Label = row["to"].ToString() };
                var rowCalLoc = GetRowFromFilter(_mDtLoc, "calculationLink_id=" + calLinkId + " and label='" + childCal.Element_Label + "'", "label",
                    childCal.Element_Label);
                childCal.Element_Href = GetHref(rowCalLoc["href"].ToString());
                try
                {
                    childCal.Element_Title = rowCalLoc["title"].ToString();
                }
                catch { }
                // XBRL writes decimals with a point, whatever the current culture.
                childCal.Weight = Convert.ToDouble(row["weight"], System.Globalization.CultureInfo.InvariantCulture);
                // As with weight, an empty order cell makes Convert throw, and neither this method
                // nor ReadCalculationLinkbase catches it.
                childCal.Order = Convert.ToDouble(row["order"], System.Globalization.CultureInfo.InvariantCulture);
                try
                {
                    childCal.Title = row["title"].ToString();
                }
                catch { }
                if (cal.Children == null)
                    cal.Children = new List<CalculationBO>();
                // Keeps Children sorted by Order: a child goes before the first sibling with a
                // larger Order, so equal orders keep arrival order. With sibling orders 1 and 3, a
                // new 2 lands between them and a new 3 goes after the existing 3.
                bool lC = false;
                for (int i = 0; i < cal.Children.Count; i++)
                {
                    if (childCal.Order < cal.Children[i].Order)
                    {
                        cal.Children.Insert(i, childCal);
                        lC = true;
                        break;
                    }
                }
                if (!lC)
                    cal.Children.Add(childCal);

                CreateCalculationArc(childCal, calLinkId);
            }
        }

        /// <summary>
        /// Same disposal and wrapping as the other linkbase readers, for presentation linkbases.
        /// </summary>
        public PresentationLinkbaseBO ReadPresentationLinkbase(string presLinPath, BackgroundWorker worker)
        {
            try
            {
                StopLoadingIfUserCanceled(worker);
                PresentationLinkbaseBO result = null;
                using (
                    var _presReader = new PresentationLinkbaseXmlReader(presLinPath))
                {
                    result = _presReader.ReadPresentationLinkbase();
                }
                return result;
            }
            catch (Exception e)
            {
                throw new Exception("Метод ReadPresentationLinkbase, сериализация файла " + presLinPath, e);
            }
        }

        /// <summary>
        /// The key is the main schema's local path plus "SearchTree", so LoadEntireTaxonomy must
        /// run first; before that _mMainXsd is null.
        /// </summary>
        public void SerializeSearchTree(object obj)
        {
            _mSrDr.Serialize(_mMainXsd.ActualSchemaPath + "SearchTree", obj, PartPathTaxonomies);
        }
        /// <summary>
        /// filename must be that same schema path, because the suffix is appended here to match the
        /// key SerializeSearchTree writes.
        /// </summary>
        public object DeserializeSearchTree(string filename)
        {
            return _mSrDr.Deserialize(filename + "SearchTree", PartPathTaxonomies);
        }

        /// <summary>
        /// Signature of ProgressChanged. Every call in this class passes a fixed stage value as
        /// percentComplete, not measured progress.
        /// </summary>
        public delegate void ProgressChangeDelegate(string file, FileStatus status, int percentComplete);


    }
}
