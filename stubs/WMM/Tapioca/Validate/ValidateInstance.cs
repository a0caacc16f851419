// Stand-in for the XBRL processor's instance validation (WMM.Tapioca.Validate.ValidateInstance).
using WMM.Tapioca.Instance;

namespace WMM.Tapioca.Validate
{
    public class ValidateInstance
    {
        /// <summary>
        /// Has no log to write to, so the stand-in checks nothing here: the checks of facts
        /// against the DTS (concept, context, unit) are reported by FormulaProcessor, the
        /// summations by ValidateCalculations.
        /// </summary>
        public ValidateInstance(InstanceDocument instance, Loader loader)
        {
        }
    }
}
