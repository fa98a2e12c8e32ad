using System;
using System.Diagnostics;

namespace BRIBEVEL
{
    /// <summary>
    /// The app's UTC clock: the device time read once at start, advanced by a monotonic timer, so
    /// changing the device clock while the game runs does not move timers. The offset to the
    /// server clock is kept by MetagameHandlerClient.
    /// </summary>
    public static class AppDateTime
    {
        private static readonly DateTime _start = DateTime.UtcNow;
        private static readonly Stopwatch _elapsed = Stopwatch.StartNew();

        public static DateTime UtcNow
        {
            get { return _start + _elapsed.Elapsed; }
        }
    }
}
