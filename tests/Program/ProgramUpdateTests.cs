using System;
using System.IO;
using System.Linq;
using System.Net;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Repository.Hierarchy;
using Welverio.CB.XBRL_Converter.ViewModel;
using Xunit;

namespace Tests.Program
{
    /// <summary>
    /// The program update check as the main view model starts it at start
    /// (UpdateSettingsWindowViewModel.AutoUpdateSoftware), with ConfigUpdateProg.xml beside the
    /// program pointing at an update server on 127.0.0.1. The check tells its outcome to the log
    /// and to the user; under Mono a WPF message box cannot open (calling it throws), so the test
    /// reads the log, and the check's caller takes what the check lets escape.
    /// </summary>
    public class ProgramUpdateTests : IDisposable
    {
        private readonly string settingsPath = Path.Combine(ProgramHost.Folder, "ConfigUpdateProg.xml");
        private readonly MemoryAppender log = new MemoryAppender();

        public ProgramUpdateTests()
        {
            ProgramHost.Start();
            BasicConfigurator.Configure(log);
        }

        public void Dispose()
        {
            ((Hierarchy)LogManager.GetRepository()).Root.RemoveAppender(log);
            File.Delete(settingsPath);
        }

        private LoggingEvent[] Check(string url)
        {
            File.WriteAllText(settingsPath, $"<UpdateSettings><UpdateUrl>{url}</UpdateUrl><IsAutoUpdate>true</IsAutoUpdate></UpdateSettings>");
            // What escapes the check is the message box that reports its failure.
            ProgramHost.RunAsyncVoid(UpdateSettingsWindowViewModel.AutoUpdateSoftware);
            return log.GetEvents();
        }

        /// <summary>The server offers the given program version; the probe and the version file are served.</summary>
        private LoggingEvent[] CheckAgainst(Version version)
        {
            string body = $"<UpdateSettings><UpdateDirectory>Update.zip</UpdateDirectory><Version>{version}</Version></UpdateSettings>";
            using (var server = new LocalServer("program", 2, path => body))
            {
                var events = Check(server.Url);
                Assert.True(server.Served);
                Assert.Equal(new[] { "/program/ConfigUpdateProgRem.xml", "/program/ConfigUpdateProgRem.xml" }, server.Requested);
                return events;
            }
        }

        private static Version ProgramVersion => typeof(UpdateSettingsWindowViewModel).Assembly.GetName().Version;

        [Fact]
        public void NewerVersionOnTheServerIsOfferedToTheUser()
        {
            var v = ProgramVersion;
            var events = CheckAgainst(new Version(v.Major, v.Minor, v.Build, v.Revision + 1));

            // The check finds the newer version: it does not report the program up to date, none of
            // its own errors (ApplicationException) is raised, and the update is not downloaded
            // before the user answers its question (a message box, which Mono cannot show).
            Assert.DoesNotContain(events, e => e.RenderedMessage == "Программа не требует обновлений");
            Assert.DoesNotContain(events, e => e.ExceptionObject is ApplicationException);
        }

        [Fact]
        public void EqualVersionOnTheServerNeedsNoUpdate()
        {
            var events = CheckAgainst(ProgramVersion);

            Assert.Contains(events, e => e.Level == Level.Info && e.RenderedMessage == "Программа не требует обновлений");
            Assert.DoesNotContain(events, e => e.Level == Level.Error);
        }

        [Fact]
        public void UnreachableServerIsReported()
        {
            var events = Check(LocalServer.UrlOnFreePort("program"));

            var error = events.Single(e => e.Level == Level.Error);
            Assert.Equal("При попытке автообновления произошла ошибка", error.RenderedMessage);
            Assert.StartsWith("Сервер обновлений не доступен.", error.ExceptionObject.Message);
            Assert.IsType<WebException>(error.ExceptionObject.InnerException);
        }
    }
}
