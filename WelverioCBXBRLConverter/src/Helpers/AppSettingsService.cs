/*
 * Exposes the filter file names and validation timeouts from the application settings through
 * IAppSettingsService, reading Properties.Settings.Default afresh on every get, so no value is
 * cached here.
 */
using CommonInfrastructure;

namespace Welverio.CB.XBRL_Converter.Helpers
{
    /// <summary>
    /// Registered in ViewModelLocator's static constructor as the IAppSettingsService
    /// implementation, so SimpleIoc creates it through its implicit parameterless constructor.
    /// </summary>
    public class AppSettingsService : IAppSettingsService
    {
        public string CustomFilterFileName
        {
            get
            {
                // The stored name is passed through unchecked, so an empty setting reaches callers
                // as is.
                return Properties.Settings.Default.CustomFilterFileName;
            }
        }

        public string DefaultFilterFileName
        {
            get
            {
                return Properties.Settings.Default.DefaultFilterFileName;
            }
        }

        public string CustomTmpFilterFileName
        {
            get
            {
                return Properties.Settings.Default.CustomTmpFilterFileName;
            }
        }

        /// <summary>
        /// A stored 0 is returned as null. Any other value, negative included, is returned as is.
        /// </summary>
        public int? ExecValidationTimeOut_Minutes
        {
            get
            {
                if (Properties.Settings.Default.ExecValidationTimeOut_Minutes == 0)
                {
                    return null;
                }

                return Properties.Settings.Default.ExecValidationTimeOut_Minutes;
            }
        }

        /// <summary>
        /// Same mapping: a stored 0 gives null.
        /// </summary>
        public int? FilterValidationTimeOut_Minutes
        {
            get
            {
                if (Properties.Settings.Default.FilterValidationTimeOut_Minutes == 0)
                {
                    return null;
                }

                // The setting is read twice rather than once into a local.
                return Properties.Settings.Default.FilterValidationTimeOut_Minutes;
            }
        }
    }
}
