using System.Diagnostics;

namespace GarriTor.Logging
{
    internal interface ILog
    {
        bool IsDebugEnabled();

        void Debug(string message);
    }

    /// <summary>
    /// Loggers that write through System.Diagnostics.Trace, under the logger's name, while the
    /// "GarriTor" switch is on (in the application's configuration file, or DebugSwitch.Enabled).
    /// </summary>
    internal static class LogProvider
    {
        public static readonly BooleanSwitch DebugSwitch = new BooleanSwitch("GarriTor", "GarriTor debug logging");

        public static ILog GetLogger(string name)
        {
            return new TraceLog(name);
        }

        private sealed class TraceLog : ILog
        {
            private readonly string name;

            public TraceLog(string name)
            {
                this.name = name;
            }

            public bool IsDebugEnabled()
            {
                return DebugSwitch.Enabled;
            }

            public void Debug(string message)
            {
                Trace.WriteLine(message, name);
            }
        }
    }
}
