/*
 * Static helpers that report memory use in megabytes and adjust slash-separated file paths.
 */
using System;
using System.Diagnostics;
using System.Linq;


namespace LogLib
{
    public static class LogUtilities
    {
        public const string PARENT_DIR = "..";	// for project file paths
        public const string CURRENT_DIR = ".";	// for project file paths

        public static long GetTakenMemory()
        {
            // Managed heap size in MB, read without forcing a collection.
            return GC.GetTotalMemory(false) / 1024 / 1024;
        }

        /// <summary>
        /// System-wide available physical memory from the Memory performance counter, in MB.
        /// </summary>
        public static long GetFreeMemory()
        {
            using (PerformanceCounter perfCounter = new PerformanceCounter("Memory", "Available Bytes"))
            {
                long freeMemory = Convert.ToInt64(perfCounter.NextValue());
                return freeMemory / 1024 / 1024;
            }
        }

        /// <summary>
        /// Appends '/' when the path already contains one, otherwise a backslash.
        /// </summary>
        public static string AppendSlash(string path)
        {
            if (!EndsWithSlash(path))
            {
                if (path.Contains("/"))
                    return path + '/';
                return path + '\\';
            }
            return path;
        }

        /// <summary>
        /// Cuts the path after its last separator and drops that separator unless what remains is a
        /// root. For example, C:\logs\a.txt gives C:\logs, C:\a.txt gives C:\, and a.txt gives "".
        /// </summary>
        public static string RemoveLastLevelOrFileName(string path)
        {
            int index = path.LastIndexOfAny(new char[] { '/', '\\' });
            path = path.Substring(0, index + 1);

            if (path.Length > 0 && !IsRoot(path))
                path = path.Remove(path.Length - 1);
            return path;
        }

        /// <summary>
        /// A root is "/" or a three-character path that starts with a letter and a colon; the third
        /// character is not checked.
        /// </summary>
        public static bool IsRoot(string path)
        {
            if (path == "/")
                return true;
            if (path.Length == 3)
                if (path[0] >= 'A' && path[0] <= 'Z' ||
                    path[0] >= 'a' && path[0] <= 'z')
                    if (path[1] == ':') 
                        return true;
            return false;
        }

        /// <summary>
        /// Enumerable.Last throws on an empty string.
        /// </summary>
        public static bool EndsWithSlash(string path)
        {
            return path.Last() == '/' || path.Last() == '\\';
        }

    }
}
