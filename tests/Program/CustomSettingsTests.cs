using System;
using System.Linq;
using System.Configuration;
using System.IO;
using Welverio.CB.XBRL_Converter.Config;
using Welverio.CB.XBRL_Converter.Model;
using WMM.Tapioca.Utilities;
using Xunit;

namespace Tests.Program
{
    /// <summary>
    /// The program's settings in the section that its configuration keeps in
    /// Config\CustomSettings.config. CommonSettings.Save cannot run under Mono: it reaches the
    /// configuration it saves through ConfigurationElement.CurrentConfiguration, which Mono's
    /// System.Configuration lacks (the call fails with MissingMethodException before any line of
    /// Save runs). The settings are written here by Save's own SaveSetting, and the configuration
    /// that holds the section is saved as Save saves it.
    /// </summary>
    public class CustomSettingsTests : IDisposable
    {
        private readonly string path;
        private readonly string before;

        public CustomSettingsTests()
        {
            ProgramHost.Start();
            path = Path.Combine(ProgramHost.Folder, "Config", "CustomSettings.config");
            before = File.ReadAllText(path);
        }

        public void Dispose()
        {
            File.WriteAllText(path, before);
            ConfigurationManager.RefreshSection(CustomSettingsController.CUSTOM_SETTINGS_SECTION_PATH);
        }

        private static Configuration Open(string file)
        {
            return ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = file }, ConfigurationUserLevel.None);
        }

        [Fact]
        public void SettingsSavedAreReadBack()
        {
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            var settings = new CommonSettings(new CustomSettingsController((CustomSettingsDescriptionSection)config.GetSection(CustomSettingsController.CUSTOM_SETTINGS_SECTION_PATH)));
            Assert.Equal(1000, settings.NumOfLeafs);
            MessageRole role = MessageRole.GetValues().First(r => !r.Equals(MessageRole.DEFAULT_DISPLAY_ROLE));

            // Save's steps that run here: each setting updated or added, then the configuration saved.
            ProgramHost.Call(settings, "SaveSetting", "NumOfLeafs", "250");
            ProgramHost.Call(settings, "SaveSetting", "MessageRole", role.TaxonomyName);
            config.Save(ConfigurationSaveMode.Modified);

            Assert.Contains("SettingKey=\"NumOfLeafs\" SettingValue=\"250\"", File.ReadAllText(path));
            var read = new CommonSettings(new CustomSettingsController());
            Assert.Equal(250, read.NumOfLeafs);
            Assert.Equal(role, read.MessageRole);
            Assert.Equal(250, CustomSettingsController.GetCustonNumOfLeafs());
        }

        [Fact]
        public void SectionIsDeclaredInAConfigurationWithoutIt()
        {
            string work = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string file = Path.Combine(work, "program.config");
            Directory.CreateDirectory(Path.Combine(work, "Config"));
            File.WriteAllText(Path.Combine(work, "Config", "CustomSettings.config"),
                "<CustomSettings><CustomSettingsDescriptions><CustomSettingsDescription SettingKey=\"NumOfLeafs\" SettingValue=\"5\" /></CustomSettingsDescriptions></CustomSettings>");
            File.WriteAllText(file, "<configuration />");
            try
            {
                Assert.False(CustomSettingsController.CheckCustomSettingsSection(Open(file), false));
                Assert.False(CustomSettingsController.CheckCustomSettingsSection(Open(file), true));

                var config = Open(file);
                Assert.True(CustomSettingsController.CheckCustomSettingsSection(config, false));
                var section = (CustomSettingsDescriptionSection)config.GetSection(CustomSettingsController.CUSTOM_SETTINGS_SECTION_PATH);
                Assert.Equal("5", new CustomSettingsController(section).GetValueByKey("NumOfLeafs"));
            }
            finally
            {
                Directory.Delete(work, true);
            }
        }
    }
}
