/*
 * Gives named log4net loggers for data access, application and common logging.
 */
using log4net;
using log4net.Config;

namespace GARVEDOR.Base
{
    public class Logging
    {
        public static ILog DAOLog
        {
            // Each getter reloads the XML configuration on every access before returning its
            // logger.
            get { XmlConfigurator.Configure(); return LogManager.GetLogger("log_dao"); }
        }
        public static ILog APPLOG
        {
            get { XmlConfigurator.Configure(); return LogManager.GetLogger("log_app"); }
        }
        public static ILog CommonLog
        {
            get { XmlConfigurator.Configure(); return LogManager.GetLogger("log_common"); }
        }
    }
}
