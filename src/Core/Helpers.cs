using System;
using System.Threading;

namespace GarriTor.Helpers
{
    internal static class Precondition
    {
        /// <summary>
        /// Throws an InvalidOperationException with the message when the condition is false.
        /// </summary>
        public static void Evaluate(bool condition, string message)
        {
            if (!condition)
                throw new InvalidOperationException(message);
        }
    }

    /// <summary>
    /// Windows releases by their kernel version (major in the high byte, minor in the low byte).
    /// </summary>
    internal enum WindowsVersionType
    {
        Windows8 = 0x0602,
    }

    /// <summary>
    /// The version of the running system. On a system other than Windows no Windows version is
    /// reached.
    /// </summary>
    internal static class WindowsVersion
    {
        public static bool IsGreaterOrEqual(WindowsVersionType version)
        {
            OperatingSystem os = Environment.OSVersion;
            return os.Platform == PlatformID.Win32NT &&
                   os.Version >= new Version((int)version >> 8, (int)version & 0xFF);
        }

        /// <summary>
        /// True on a Windows server edition, whose registry names its product type other than
        /// WinNT.
        /// </summary>
        public static bool IsServer
        {
            get
            {
                if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                    return false;
                object type = Microsoft.Win32.Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\ProductOptions", "ProductType", "WinNT");
                return !"WinNT".Equals(type);
            }
        }
    }

    internal static class TimeExtensions
    {
        /// <summary>
        /// Seconds as a TimeSpan to the tick, where TimeSpan.FromSeconds rounds to milliseconds.
        /// </summary>
        public static TimeSpan SecondsToTimeSpanAccurate(this double seconds)
        {
            return TimeSpan.FromTicks((long)Math.Round(seconds * TimeSpan.TicksPerSecond));
        }
    }
}

namespace GarriTor
{
    /// <summary>
    /// Every wrapper calls Invoke when it is built; the first call starts the native module.
    /// </summary>
    internal static class DelegateInvocation
    {
        private static int started;

        public static void Invoke()
        {
            if (Interlocked.Exchange(ref started, 1) == 0)
                Module1.Start();
        }
    }
}
