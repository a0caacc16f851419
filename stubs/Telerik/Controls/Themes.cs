// Stand-in for Telerik UI for WPF: theme and localization settings. The stand-in controls keep
// the system look and have no texts of their own, so these only hold what is set.
using System.Resources;

namespace Telerik.Windows.Controls
{
    public class Theme
    {
    }

    public class Windows7Theme : Theme
    {
    }

    public static class StyleManager
    {
        public static Theme ApplicationTheme { get; set; }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Manager { get; set; }

        public ResourceManager ResourceManager { get; set; }
    }
}
