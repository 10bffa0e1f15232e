/*
 * Wraps a named logger and formats debug messages only when debug logging is on; LogFactory<T>
 * names the logger after the type's simple name, and NamedLogFactory takes any name.
 */
using GarriTor.Logging;

namespace GarriTor
{
    abstract class LogFactoryBase
    {
        protected Logging.ILog log;

        protected LogFactoryBase(string loggerName)
        {
            log = Logging.LogProvider.GetLogger(loggerName);
        }

        protected void Debug(string message, params object[] args)
        {
            // Checking first skips the string.Format cost when debug output is off.
            if (log.IsDebugEnabled())
                log.Debug(string.Format(message, args));
        }
    }

    class LogFactory<T> : LogFactoryBase
    {
        public LogFactory() : base(typeof(T).Name)
        {
        }

        public void Debug(string message, params object[] args)
        {
            if (log.IsDebugEnabled())
                log.Debug(string.Format(message, args));
        }
    }

    class NamedLogFactory : LogFactoryBase
    {
        public NamedLogFactory(string loggerName): base(loggerName)
        {
        }
    }
}
