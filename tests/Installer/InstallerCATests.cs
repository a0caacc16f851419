using System;
using System.Collections;
using System.Configuration.Install;
using Microsoft.Win32;
using Xunit;

namespace Tests.Installer
{
    /// <summary>
    /// The custom action through InstallerCA itself, with the context that the setup host gives it.
    /// Mono keeps HKLM in files, so the record found before is put back after each test.
    /// </summary>
    public class InstallerCATests : IDisposable
    {
        private const string KeyPath = @"SOFTWARE\Welverio\Конвертер";
        private readonly object recordBefore;

        public InstallerCATests()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KeyPath))
            {
                recordBefore = key?.GetValue("InstLoc");
            }
            Registry.LocalMachine.DeleteSubKeyTree(KeyPath, false);
        }

        public void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree(KeyPath, false);
            if (recordBefore != null)
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KeyPath))
                {
                    key.SetValue("InstLoc", recordBefore);
                }
            }
        }

        private static void Install(string targetDir)
        {
            var installer = new InstallerCA.InstallerCA { Context = new InstallContext() };
            installer.Context.Parameters["targetdir"] = targetDir;
            installer.Install(new Hashtable());
        }

        private static string Recorded()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KeyPath))
            {
                return key?.GetValue("InstLoc") as string;
            }
        }

        [Fact]
        public void FirstInstallRecordsTheTargetFolder()
        {
            Install("/opt/converter/");

            Assert.Equal("/opt/converter/", Recorded());
        }

        [Fact]
        public void SameFolderInOtherLetterCaseAsksNothingAndRecordsTheNewSpelling()
        {
            Install("/opt/converter/");

            // A prompt would need a display and fail here; none is shown for the same folder.
            Install("/OPT/Converter/");

            Assert.Equal("/OPT/Converter/", Recorded());
        }
    }
}
