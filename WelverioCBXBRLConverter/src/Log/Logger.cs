using log4net;
using log4net.Config;

namespace Welverio.CB.XBRL_Converter.Log
{
    /// <summary>
    /// The program's log, written by log4net as the log4net section of the exe config sets it.
    /// </summary>
    public static class Logger
    {
        private static readonly ILog log = LogManager.GetLogger("LOGGER");

        public static ILog Log
        {
            get { return log; }
        }

        /// <summary>
        /// Reads the log4net section of the exe config.
        /// </summary>
        public static void InitLogger()
        {
            XmlConfigurator.Configure();
        }
    }
}
