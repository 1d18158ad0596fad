/*
 * Stand-in for the Windows-only System.Diagnostics.PerformanceCounter, compiled off Windows.
 * It knows one counter, Memory / Available Bytes, read from MemAvailable in /proc/meminfo.
 */
using System.IO;

namespace System.Diagnostics
{
    internal class PerformanceCounter : IDisposable
    {
        public PerformanceCounter(string categoryName, string counterName)
        {
            mCategoryName = categoryName;
            mCounterName = counterName;
        }

        public float NextValue()
        {
            if (mCategoryName != "Memory" || mCounterName != "Available Bytes")
                throw new InvalidOperationException("Counter " + mCategoryName + "/" + mCounterName + " is not available.");

            foreach (string line in File.ReadLines("/proc/meminfo"))
            {
                // Example: "MemAvailable:   12345678 kB"
                if (line.StartsWith("MemAvailable:"))
                    return long.Parse(line.Substring("MemAvailable:".Length).Replace("kB", "").Trim()) * 1024f;
            }
            throw new InvalidOperationException("MemAvailable is not in /proc/meminfo.");
        }

        // Nothing stays open between reads, so there is nothing to release.
        public void Dispose()
        {
        }

        private readonly string mCategoryName;
        private readonly string mCounterName;
    }
}
