using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using CommonInfrastructure;
using GalaSoft.MvvmLight.Ioc;
using Ionic.Zip;
using Welverio.CB.XBRL_Converter.Helpers;
using Welverio.CB.XBRL_Converter.Infrastructure;
using Welverio.CB.XBRL_Converter.Model;
using Welverio.CB.XBRL_Converter.ViewModel;

namespace Tests.Program
{
    /// <summary>
    /// The program as its start joins it, for tests under Mono. The program's exe is started in
    /// the test domain, so it is the domain's entry assembly and the program finds its folder (its
    /// WPF start then fails, as WPF does not run here); the folders and files the main window makes
    /// at start are made. ViewModelLocator registers the services.
    /// The main view model is the program's own class, made without its window-bound constructor,
    /// holding the package a test works on.
    /// </summary>
    public static class ProgramHost
    {
        private static bool started;

        public static string Folder
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        public static MainViewModel Start(PackageModel package = null)
        {
            if (!started)
            {
                try
                {
                    AppDomain.CurrentDomain.ExecuteAssembly(Path.Combine(Folder, "Welverio.CB.XBRL_Converter.exe"));
                }
                catch (Exception)
                {
                }
                new ViewModelLocator();
                // The folders, settings file, unit list and taxonomy list that the main window makes at start.
                DirectoryOperations.CheckExistsDirectory(Path.Combine(Folder, "Config"), true);
                Directory.CreateDirectory(Path.Combine(Folder, "Logs"));
                FileOperations.CheckExistsCustomSettingsConfigurationFile(true);
                var resources = new ResourceManager("Welverio.CB.XBRL_Converter.Properties.Resources", typeof(MainViewModel).Assembly);
                foreach (string name in new[] { "UnitsFullList", "Taxonomies" })
                {
                    string file = Path.Combine(Folder, "Config", name + (name == "Taxonomies" ? ".config" : ".xml"));
                    if (!File.Exists(file))
                    {
                        File.WriteAllText(file, resources.GetString(name));
                    }
                }
                started = true;
            }
            var culture = new CultureInfo("ru-RU");
            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;

            var main = (MainViewModel)FormatterServices.GetUninitializedObject(typeof(MainViewModel));
            SimpleIoc.Default.Unregister<IMainViewModel>();
            SimpleIoc.Default.Register<IMainViewModel>(() => main);
            // What the constructor makes that the jobs' logic uses: the busy flag's lock, the
            // program's settings and the view models of the validation and comparison logs.
            var flags = BindingFlags.NonPublic | BindingFlags.Instance;
            typeof(MainViewModel).GetField("_setIsBusyLock", flags).SetValue(main, new object());
            Call(main, "GetLocalProgramSettings");
            typeof(MainViewModel).GetProperty("ValidationLogControlVM").SetValue(main, new ValidationLogControlViewModel());
            typeof(MainViewModel).GetProperty("PeriodCompareLogControlVM").SetValue(main, new PeriodCompareLogControlViewModel());
            if (package != null)
            {
                typeof(MainViewModel).GetField("_package", flags).SetValue(main, package);
            }
            return main;
        }

        /// <summary>
        /// Writes the version archive of the reader's test taxonomy, in the layout that the
        /// taxonomy install reads: Taxonomy.xml (the version's description, left out when
        /// described is false) at its root and the folder example.com\test holding Entry_point.xml
        /// and the taxonomy's files.
        /// </summary>
        public static string TaxonomyArchive(string version, string path, bool described = true)
        {
            string data = Path.Combine(Folder, "TestData");
            using (var zip = new ZipFile())
            {
                if (described)
                {
                    // The program finds Taxonomy.xml in any case, and reads it back from Temp as
                    // taxonomy.xml, which a case-sensitive file system finds only so written.
                    zip.AddEntry("taxonomy.xml", File.ReadAllText(Path.Combine(data, "TaxonomyArchive", "Taxonomy.xml")).Replace("{0}", version), Encoding.UTF8);
                }
                zip.AddDirectory(Path.Combine(data, "Taxonomy"), "example.com/test");
                zip.AddFile(Path.Combine(data, "TaxonomyArchive", "Entry_point.xml"), "example.com/test");
                zip.Save(path);
            }
            return path;
        }

        /// <summary>
        /// Calls a private method of one of the program's objects; out arguments come back in args.
        /// </summary>
        public static object Call(object target, string method, params object[] args)
        {
            return target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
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
        /// when the method, and the operations it started (a BackgroundWorker's), have ended.
        /// </summary>
        private sealed class Caller : SynchronizationContext
        {
            public readonly ManualResetEventSlim Done = new ManualResetEventSlim();
            public Exception Error;
            private int pending;
            private int operations;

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

            public override void OperationStarted()
            {
                Interlocked.Increment(ref operations);
            }

            public override void OperationCompleted()
            {
                Interlocked.Decrement(ref operations);
                Check();
            }

            private void Check()
            {
                if (Volatile.Read(ref operations) == 0 && Volatile.Read(ref pending) == 0)
                {
                    Done.Set();
                }
            }
        }
    }
}
