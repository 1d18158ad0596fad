/*
 * Exercises LogLib's small helpers: CompactList storage and binary search, LogEntity file names,
 * Snapper's snapshot file and its hand-off to a logger, Tracer, the memory and path functions of
 * LogUtilities, and DisposableAction. The Snapper tests do their work on a fresh thread through
 * RunOnThread. An exception on that thread is captured and asserted null after Join, so it fails
 * the test instead of being lost.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using LogLib;
using Xunit;

namespace LogLibTests
{
    public class HelperTests
    {
        [Fact]
        public void CompactListKeepsItemsAcrossBlocks()
        {
            // Five items with 2 as the constructor argument are expected to stay in order and
            // indexable.
            var list = new CompactList<int>(2);
            Assert.Equal(0, list.Count);
            foreach (int i in new[] { 10, 20, 30, 40, 50 })
            {
                list.Add(i);
            }
            Assert.Equal(5, list.Count);
            Assert.Equal(30, list[2]);
            Assert.Equal(50, list[4]);
            // BinarySearch gives the index of a found item, else the bitwise complement of where
            // it would go: 45 belongs before 50 at index 4, giving ~4, and 5 belongs before
            // everything, giving ~0.
            Assert.Equal(3, list.BinarySearch(40));
            Assert.Equal(~4, list.BinarySearch(45));
            Assert.Equal(~0, list.BinarySearch(5));
        }

        [Fact]
        public void LogEntityBuildsAFileName()
        {
            Assert.Equal("a.log", new LogEntity("a.log").BuildFileName());
            // An entity built from merge components is named "--Merged--" rather than after a
            // component file.
            Assert.Equal("--Merged--", new LogEntity(new[] { new MergeableComponent("a.log", "A", TimeSpan.Zero) }).BuildFileName());
        }

        private static void RunOnThread(ThreadStart start)
        {
            Exception error = null;
            var thread = new Thread(() =>
                {
                    try
                    {
                        start();
                    }
                    catch (Exception e)
                    {
                        error = e;
                    }
                });
            thread.Start();
            thread.Join();
            Assert.Null(error);
        }

        [Fact]
        public void SnapperWritesTheSnapshotFileInTheTemporaryFolder()
        {
            // The pattern ends in this process id; matching files left from earlier runs are
            // deleted so that Single below finds only this run's file.
            string pattern = "snap-*-LogLibTest-*-" + Process.GetCurrentProcess().Id + ".txt";
            foreach (string oldFile in Directory.GetFiles(Path.GetTempPath(), pattern))
            {
                File.Delete(oldFile);
            }
            // The prefix becomes part of the snapshot file name, between the wildcards of the
            // pattern.
            Snapper.Prefix = "LogLibTest";
            RunOnThread(() =>
                {
                    Snapper.Snap(Snapper.LoggingLevel.Info, "hello {0}\n", 42);
                    // While the object returned by Enable(false) is alive, snaps are dropped, so
                    // "hidden" must not reach the file.
                    using (Snapper.Enable(false))
                    {
                        Snapper.Snap(Snapper.LoggingLevel.Info, "hidden\n");
                    }
                    // "a" has no line break, so it is held and joined with "b\n" into the single
                    // line "ab".
                    Snapper.Snap(Snapper.LoggingLevel.Warning, "a");
                    Snapper.Snap(Snapper.LoggingLevel.Warning, "b\n");
                });

            string fileName = Directory.GetFiles(Path.GetTempPath(), pattern).Single();
            string[] lines = File.ReadAllLines(fileName);
            Assert.Equal(2, lines.Length);
            // The expected layout is a six-digit and six-digit stamp with milliseconds, the thread
            // id in brackets, the level, one more non-space field, and then the text.
            Assert.Matches(@"^\d{6}-\d{6}\.\d{3} \[ *\d+\] Info \S+ hello 42$", lines[0]);
            Assert.Matches(@"^\d{6}-\d{6}\.\d{3} \[ *\d+\] Warning \S+ ab$", lines[1]);
            // The snapshot is expected in the temporary folder, with no c:\tmp folder created.
            Assert.False(Directory.Exists(@"c:\tmp"));
        }

        [Fact]
        public void SnapperHandsLinesToTheLoggerOfTheContext()
        {
            var messages = new List<string>();
            int threadId = 0;
            RunOnThread(() =>
                {
                    threadId = Thread.CurrentThread.ManagedThreadId;
                    // The logger is set while this thread has a synchronization context, matching
                    // the test's name.
                    SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
                    Snapper.SetLogger((level, message) => messages.Add(level + message));
                    Snapper.Snap(Snapper.LoggingLevel.Error, "a");
                    Snapper.Snap(Snapper.LoggingLevel.Error, "b{0}\n", 1);
                    using (Snapper.Enable(false))
                    {
                        Snapper.Snap(Snapper.LoggingLevel.Error, "hidden\n");
                    }
                });
            // Only one message is expected: level, tab, the thread id in brackets, tab, then
            // "ab1". "a" and "b1" are joined, the line break is dropped and the hidden snap never
            // arrives.
            Assert.Equal(new[] { "Error\t[" + threadId + "]\tab1" }, messages);
        }

        [Fact]
        public void TracerWritesOnlyAfterInit()
        {
            var seen = new StringWriter();
            var listener = new TextWriterTraceListener(seen);
            Trace.Listeners.Add(listener);
            try
            {
                Tracer.Write("before");
                // Before Init, a write reaches no trace listener at all.
                Assert.Equal("", seen.ToString());

                Tracer.Init();
                Tracer.Write("after {0}", 5);
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
            // After Init the text is expected in TraceFile.txt in the working directory;
            // FileShare.ReadWrite lets the read coexist with a writer that still holds the file.
            using (var reader = new StreamReader(new FileStream("TraceFile.txt", FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                Assert.Equal("after 5", reader.ReadToEnd().Trim());
            }
        }

        [Fact]
        public void LogUtilitiesMemoryAndPaths()
        {
            string available = File.ReadLines("/proc/meminfo").First(l => l.StartsWith("MemAvailable:"));
            // MemAvailable is in kB, so dividing by 1024 gives MB; the ±64 MB range allows for
            // memory changing between the two reads.
            long availableMb = long.Parse(available.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]) / 1024;
            Assert.InRange(LogUtilities.GetFreeMemory(), availableMb - 64, availableMb + 64);
            // Taken memory is in MB and must not exceed the managed heap size plus 64 MB.
            Assert.InRange(LogUtilities.GetTakenMemory(), 0, GC.GetTotalMemory(false) / 1024 / 1024 + 64);

            // The slash appended matches the separator style of the path, and a path that already
            // ends in one is left as it is.
            Assert.Equal("/logs/", LogUtilities.AppendSlash("/logs"));
            Assert.Equal(@"C:\logs\", LogUtilities.AppendSlash(@"C:\logs"));
            Assert.Equal("/logs/", LogUtilities.AppendSlash("/logs/"));

            // The separator is kept only when what remains is a root, and a bare file name leaves
            // an empty string.
            Assert.Equal("/var/logs", LogUtilities.RemoveLastLevelOrFileName("/var/logs/a.txt"));
            Assert.Equal(@"C:\", LogUtilities.RemoveLastLevelOrFileName(@"C:\a.txt"));
            Assert.Equal("/", LogUtilities.RemoveLastLevelOrFileName("/a.txt"));
            Assert.Equal("", LogUtilities.RemoveLastLevelOrFileName("a.txt"));

            Assert.True(LogUtilities.IsRoot("/"));
            // A root is "/" or a letter, a colon and a slash; a digit before the colon does not
            // count.
            Assert.True(LogUtilities.IsRoot("d:/"));
            Assert.False(LogUtilities.IsRoot("1:/"));
            Assert.False(LogUtilities.IsRoot("/logs"));
        }

        [Fact]
        public void DisposableActionRunsOnceOnDispose()
        {
            int runs = 0;
            var action = new DisposableAction(() => runs++);
            Assert.Equal(0, runs);
            action.Dispose();
            // A second Dispose must not run the action again.
            action.Dispose();
            Assert.Equal(1, runs);
        }
    }
}
