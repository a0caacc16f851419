using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Diwen.Xbrl;
using Welverio.CB.XBRL_Converter.Model;
using Welverio.CB.XBRL_Converter.ViewModel;
using Welverio.CB.XBRL_Converter.Xbrl_Handle;

namespace Tests.Program
{
    /// <summary>
    /// A package of the reader's test taxonomy (installed beside the program under a version of its
    /// own) in a folder of its own, held by the program's main view model; the report tree is built
    /// on request as GetAsyncTreeViewElements builds it.
    /// </summary>
    internal sealed class PackageInFolder : IDisposable
    {
        public readonly string Version = Guid.NewGuid().ToString("N");
        public readonly string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        public readonly PackageModel Package;
        public readonly MainViewModel Main;

        public PackageInFolder()
        {
            ProgramHost.Start();
            string taxonomyDir = Path.Combine(ProgramHost.Folder, "Taxonomies", Version);
            Directory.CreateDirectory(taxonomyDir);
            foreach (string file in Directory.GetFiles(Path.Combine(ProgramHost.Folder, "TestData", "Taxonomy")))
            {
                File.Copy(file, Path.Combine(taxonomyDir, Path.GetFileName(file)));
            }
            Directory.CreateDirectory(Folder);
            Package = new PackageModel
            {
                Name = "Отчет",
                Version = Version,
                OgrnValue = "1027700000001",
                PathForPackage = Folder,
                XsdPointEntryName = "\\Taxonomies\\" + Version + "\\entry.xsd",
                EntryPoint = new EntryPoint { PathToXsd = "\\example.com\\test\\entry.xsd" },
                CurrentContextPeriod = new ContextPeriod { StartDate = new DateTime(2020, 1, 1), EndDate = new DateTime(2020, 12, 31) }
            };
            Main = ProgramHost.Start(Package);
        }

        public void Dispose()
        {
            Directory.Delete(Path.Combine(ProgramHost.Folder, "Taxonomies", Version), true);
            Directory.Delete(Folder, true);
        }

        /// <summary>
        /// The report tree of the package, as GetAsyncTreeViewElements builds it.
        /// </summary>
        public TreeViewTaxonomyBuilder BuildTree()
        {
            Main.Builder = new TreeViewTaxonomyBuilder(Path.GetDirectoryName(typeof(MainViewModel).Assembly.Location) + Package.XsdPointEntryName, Package.CurrentContextPeriod.EndDate,
                Package.CurrentContextPeriod.StartDate.AddDays(-1.0), new Unit("RUB", "iso4217:RUB"), new Unit("pure", "xbrli:pure"),
                new Unit("shares", "xbrli:shares"), Package.Version, Package.CatalogPath);
            Main.GridTreeView = Main.Builder.GetTreeViewItems();
            return Main.Builder;
        }

        /// <summary>
        /// Builds the report tree and enters the note of the Notes report in it.
        /// </summary>
        public void EnterNote(string text)
        {
            var builder = BuildTree();
            var notes = Main.GridTreeView[1];
            notes.ReLoadChildrenNode(builder, CancellationToken.None);
            notes.Children[0].ReLoadChildrenNode(builder, CancellationToken.None);
            notes.Children[0].Children[0].Fact.Value.Value = text;
        }

        /// <summary>
        /// Writes an instance of the package's entity into the package folder: contexts "y2019" and
        /// "y2020" (those years), "rub" and "usd" (31.12.2019 with that currency member), unit "RUB",
        /// and the facts given as XML (prefix t for the taxonomy's namespace).
        /// </summary>
        public string WriteInstance(string fileName, string facts)
        {
            string Context(string id, string period, string member) => "<xbrli:context id=\"" + id + "\"><xbrli:entity><xbrli:identifier scheme=\"http://www.cbr.ru\">"
                + Package.OgrnValue + "</xbrli:identifier></xbrli:entity><xbrli:period>" + period + "</xbrli:period>" + (member == null ? ""
                : "<xbrli:scenario><xbrldi:explicitMember dimension=\"d:CurrencyAxis\">d:" + member + "</xbrldi:explicitMember></xbrli:scenario>") + "</xbrli:context>";
            string path = Path.Combine(Folder, fileName);
            File.WriteAllText(path, "<xbrli:xbrl xmlns:xbrli=\"http://www.xbrl.org/2003/instance\" xmlns:link=\"http://www.xbrl.org/2003/linkbase\" "
                + "xmlns:xlink=\"http://www.w3.org/1999/xlink\" xmlns:xbrldi=\"http://xbrl.org/2006/xbrldi\" xmlns:t=\"http://example.com/test\" "
                + "xmlns:d=\"http://example.com/test/dim\" xmlns:iso4217=\"http://www.xbrl.org/2003/iso4217\"><link:schemaRef xlink:type=\"simple\" xlink:href=\"http://example.com/test/entry.xsd\"/>"
                + Context("y2019", "<xbrli:startDate>2019-01-01</xbrli:startDate><xbrli:endDate>2019-12-31</xbrli:endDate>", null)
                + Context("y2020", "<xbrli:startDate>2020-01-01</xbrli:startDate><xbrli:endDate>2020-12-31</xbrli:endDate>", null)
                + Context("rub", "<xbrli:instant>2019-12-31</xbrli:instant>", "Rub")
                + Context("usd", "<xbrli:instant>2019-12-31</xbrli:instant>", "Usd")
                + "<xbrli:unit id=\"RUB\"><xbrli:measure>iso4217:RUB</xbrli:measure></xbrli:unit>" + facts + "</xbrli:xbrl>");
            return path;
        }

        /// <summary>
        /// Calls a private method of a main view model; out arguments come back in args.
        /// </summary>
        public static object Call(MainViewModel main, string method, params object[] args)
        {
            return typeof(MainViewModel).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(main, args);
        }

        /// <summary>
        /// Runs an async void method of the program to its end and gives the exception it ended
        /// with (under Mono, that of the message box it shows last), or null.
        /// </summary>
        public static Exception RunAsyncVoid(Action start)
        {
            var caller = new Caller();
            SynchronizationContext before = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(caller);
            try
            {
                start();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(before);
            }
            if (!caller.Done.Wait(TimeSpan.FromMinutes(1)))
            {
                throw new TimeoutException();
            }
            return caller.Error;
        }

        /// <summary>
        /// Runs what an async void method posts on the pool, keeping what it throws, and tells
        /// when the method has ended.
        /// </summary>
        private sealed class Caller : SynchronizationContext
        {
            public readonly ManualResetEventSlim Done = new ManualResetEventSlim();
            public Exception Error;
            private int pending;
            private bool completed;

            public override void Post(SendOrPostCallback d, object state)
            {
                Interlocked.Increment(ref pending);
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    SetSynchronizationContext(this);
                    try
                    {
                        d(state);
                    }
                    catch (Exception ex)
                    {
                        Error = ex;
                    }
                    Interlocked.Decrement(ref pending);
                    Check();
                });
            }

            public override void OperationCompleted()
            {
                completed = true;
                Check();
            }

            private void Check()
            {
                if (completed && Volatile.Read(ref pending) == 0)
                {
                    Done.Set();
                }
            }
        }
    }
}
