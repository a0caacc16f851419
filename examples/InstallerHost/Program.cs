using System;
using System.Collections;
using System.Configuration.Install;

namespace InstallerHost
{
    /// <summary>
    /// Does the host's part of a setup custom action, as Windows Installer or InstallUtil do:
    /// creates the installer, hands it the /name=value arguments as its context and installs.
    /// The pairs are split here, since Mono's InstallContext keeps each argument whole.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var installer = new InstallerCA.InstallerCA();
            installer.Context = new InstallContext();
            foreach (string arg in args)
            {
                string[] pair = arg.TrimStart('/', '-').Split(new[] { '=' }, 2);
                installer.Context.Parameters[pair[0]] = pair.Length > 1 ? pair[1] : "";
            }
            try
            {
                installer.Install(new Hashtable());
            }
            catch (InstallException exc)
            {
                Console.Error.WriteLine(exc.Message);
                return 1;
            }
            Console.WriteLine("Recorded: " + installer.Context.Parameters["targetdir"]);
            return 0;
        }
    }
}
