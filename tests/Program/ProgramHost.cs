using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Runtime.Serialization;
using System.Threading;
using CommonInfrastructure;
using GalaSoft.MvvmLight.Ioc;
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
                // The folders, settings file and unit list that the main window makes at start.
                DirectoryOperations.CheckExistsDirectory(Path.Combine(Folder, "Config"), true);
                Directory.CreateDirectory(Path.Combine(Folder, "Logs"));
                FileOperations.CheckExistsCustomSettingsConfigurationFile(true);
                string units = Path.Combine(Folder, "Config", "UnitsFullList.xml");
                if (!File.Exists(units))
                {
                    File.WriteAllText(units, new ResourceManager("Welverio.CB.XBRL_Converter.Properties.Resources", typeof(MainViewModel).Assembly).GetString("UnitsFullList"));
                }
                started = true;
            }
            var culture = new CultureInfo("ru-RU");
            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;

            var main = (MainViewModel)FormatterServices.GetUninitializedObject(typeof(MainViewModel));
            SimpleIoc.Default.Unregister<IMainViewModel>();
            SimpleIoc.Default.Register<IMainViewModel>(() => main);
            // What the constructor makes that the jobs' logic uses: the busy flag's lock and the
            // view models of the validation and comparison logs.
            var flags = BindingFlags.NonPublic | BindingFlags.Instance;
            typeof(MainViewModel).GetField("_setIsBusyLock", flags).SetValue(main, new object());
            typeof(MainViewModel).GetProperty("ValidationLogControlVM").SetValue(main, new ValidationLogControlViewModel());
            typeof(MainViewModel).GetProperty("PeriodCompareLogControlVM").SetValue(main, new PeriodCompareLogControlViewModel());
            if (package != null)
            {
                typeof(MainViewModel).GetField("_package", flags).SetValue(main, package);
            }
            return main;
        }

        /// <summary>
        /// Installs the reader's test taxonomy beside the program as the version given and gives
        /// its folder.
        /// </summary>
        public static string InstallTaxonomy(string version)
        {
            string dir = Path.Combine(Folder, "Taxonomies", version);
            Directory.CreateDirectory(dir);
            foreach (string file in Directory.GetFiles(Path.Combine(Folder, "TestData", "Taxonomy")))
            {
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            }
            return dir;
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
