using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Windows.Forms;

namespace InstallerCA
{
    [RunInstaller(true)]
    public partial class InstallerCA : Installer
    {
        public InstallerCA()
        {
            InitializeComponent();
        }
        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);

            string returnValue = Context.Parameters["targetdir"];

            string resultPath = "";
            // If any step yields null, regKey stays null and the folder is neither read nor
            // recorded.
            Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE", true)?.CreateSubKey("Welverio", Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree)?.CreateSubKey("Конвертер", Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree);
            if (regKey != null)
            {
                resultPath = regKey.GetValue("InstLoc", "").ToString();
            }

            // A first install records no folder and so gets no prompt; paths differing only in
            // letter case count as the same folder.
            if (!string.IsNullOrEmpty(resultPath) && resultPath.ToUpper() != returnValue.ToUpper())
            {
                if (MessageBox.Show($"Каталог установки программы (\"{returnValue.TrimEnd('\\')}\") отличается от ранее использумого (\"{resultPath.TrimEnd('\\')}\"). Предыдущие настройки программы не будут использованы. Продолжить установку?", "Вопрос", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
                {
                    // Throwing here aborts the setup.
                    throw new InstallException("Установка прервана!");
                }
            }

            // Written only after the prompt, so declining keeps the earlier recorded folder.
            if (regKey != null)
            {
                regKey.SetValue("InstLoc", Context.Parameters["targetdir"], Microsoft.Win32.RegistryValueKind.String);
            }

        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }

}
