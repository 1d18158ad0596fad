/*
 * Tests MergedFileStream, which reads several log files as one stream ordered by record date. It
 * also tests RollingFileStream, which reads files back to back as one stream, and the progress
 * message shown during a large merged read. Files are wrapped in MergeableComponent with a prefix
 * and a time delta. The merged bytes are read directly, through LogReader or through
 * LogRecordCollection, and prefixes and deltas are looked up by merged offset. The last test runs
 * the library's built-in checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using LogLib;
using Xunit;

namespace LogLibTests
{
    public class MergeTests
    {
        /// <summary>
        /// Dated 45,100 and 47,000, so both fall between sample records when merged.
        /// </summary>
        private static readonly string[] Other =
            {
                "15-03-08 15:11:45,100 [7] INFO Db.Pool - connected",
                "15-03-08 15:11:47,000 [7] ERROR Db.Pool - timeout",
            };

        /// <summary>
        /// Reads until Read returns 0, in 7-byte chunks that end mid-line, so reads that straddle
        /// lines and files are exercised.
        /// </summary>
        private static string ReadAll(ILogStream stream)
        {
            var text = new StringBuilder();
            byte[] buffer = new byte[7];
            int count;
            while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                text.Append(Encoding.ASCII.GetString(buffer, 0, count));
            }
            return text.ToString();
        }

        [Fact]
        public void MergesTwoFilesByDate()
        {
            string a = TestFiles.Write(TestFiles.Sample);
            string b = TestFiles.Write(Other);
            using (var merged = new MergedFileStream(new[] { new MergeableComponent(a, "A", TimeSpan.Zero), new MergeableComponent(b, "B", TimeSpan.Zero) }, false))
            {
                // The merged length is the sum of the file lengths, so merging adds no bytes.
                Assert.Equal(new FileInfo(a).Length + new FileInfo(b).Length, merged.Length);
                string[] s = TestFiles.Sample;
                // 44,000 A, 45,100 B, 45,500 A with its detail line kept next to it, 46,000 A,
                // 47,000 B, 48,250 A.
                string expected = string.Join("\n", s[0], Other[0], s[1], s[2], s[3], Other[1], s[4]) + "\n";
                Assert.Equal(expected, ReadAll(merged));
                Assert.Equal(merged.Length, merged.Position);

                // Prefixes are looked up by merged offset: 0 lies in A's first line, s[0].Length +
                // 1 starts B's line, and the line after that is A's again.
                Assert.Equal("A", merged.GetPrefix(0));
                Assert.Equal("B", merged.GetPrefix(s[0].Length + 1));
                Assert.Equal("A", merged.GetPrefix(s[0].Length + Other[0].Length + 2));

                // Seeking to a line start inside the merged stream reads from there, giving the
                // first 9 date characters.
                merged.Position = s[0].Length + 1;
                byte[] buffer = new byte[9];
                Assert.Equal(9, merged.Read(buffer, 0, 9));
                Assert.Equal("15-03-08 ", Encoding.ASCII.GetString(buffer));
            }
        }

        [Fact]
        public void AComponentDeltaShiftsItsDates()
        {
            string a = TestFiles.Write(TestFiles.Sample);
            string b = TestFiles.Write(Other);
            // B's 2 s delta moves "connected" from 45,100 to 47,100, after A's third record, and
            // "timeout" from 47,000 to 49,000, after A's fourth.
            var components = new[] { new MergeableComponent(a, "A", TimeSpan.Zero), new MergeableComponent(b, "B", TimeSpan.FromSeconds(2)) };
            using (var merged = new MergedFileStream(components, false))
            {
                var collection = new LogRecordCollection(merged, 0, merged.Length, LogRecordCollection.GrowingMode.None);
                // The expected messages carry the component prefix before their text, and the
                // undated detail line prints an empty date.
                var records = collection.Select(r => r.LogRecord.LogDate + " " + r.LogRecord.Message).ToList();
                Assert.Equal(new[]
                    {
                        "15-03-08 15:11:44,000 A first",
                        "15-03-08 15:11:45,500 A second",
                        " A   detail of second",
                        "15-03-08 15:11:46,000 A third",
                        "15-03-08 15:11:47,100 B connected",
                        "15-03-08 15:11:48,250 A fourth",
                        "15-03-08 15:11:49,000 B timeout",
                    }, records);
                // The first four merged lines match the sample's, so StartOf(4) starts B's
                // "connected" line, whose delta is 2000 ms.
                Assert.Equal(2000, merged.GetDelta(TestFiles.StartOf(4)));
                Assert.Equal(0, merged.GetDelta(0));
            }
        }

        [Fact]
        public void ALineOverTheLimitMergesWhole()
        {
            // The limit is static, so the line is made longer than whatever it is now, and the
            // merged stream's reader is made before a component's reader raises it.
            int limit = 4000 * (int)typeof(LogReader).GetField("mMaxReads", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            string longMessage = new string('x', limit + 50000) + "END";
            string a = TestFiles.Write("15-03-08 15:11:44,000 [1] INFO Big.One - start", "15-03-08 15:11:46,000 [1] INFO Big.One - " + longMessage, "15-03-08 15:11:48,000 [1] INFO Big.One - after");
            string b = TestFiles.Write(Other);
            var components = new[] { new MergeableComponent(a, "A", TimeSpan.Zero), new MergeableComponent(b, "B", TimeSpan.Zero) };
            using (var merged = new MergedFileStream(MergedFileStream.CheckAndPrepareFilesForMerging(components), false))
            {
                var collection = new LogRecordCollection(merged, 0, merged.Length, LogRecordCollection.GrowingMode.None);
                // The long record is expected whole, between B's two records.
                Assert.Equal(new[] { "A start", "B connected", "A " + longMessage, "B timeout", "A after" }, collection.Select(r => r.LogRecord.Message));
            }
        }

        [Fact]
        public void CheckAndPrepareFilesForMergingDropsAMissingFile()
        {
            string a = TestFiles.Write(TestFiles.Sample);
            var components = new[] { new MergeableComponent(a, "A", TimeSpan.Zero), new MergeableComponent("missing.log", "M", TimeSpan.Zero) };
            // The missing file is dropped and only the existing one remains.
            Assert.Equal(new[] { a }, MergedFileStream.CheckAndPrepareFilesForMerging(components).Select(c => c.FileName));
        }

        /// <summary>
        /// Records each call in order; Canceled is always false, so nothing stops the read.
        /// </summary>
        private class ProgressMessage : IProgressMessage
        {
            public List<string> Calls = new List<string>();
            public void Pulse(Func<int> valueGetter) { Calls.Add("Pulse " + valueGetter()); }
            public bool Canceled { get { return false; } }
            public void Show() { Calls.Add("Show"); }
            public void Close() { Calls.Add("Close"); }
        }

        [Fact]
        public void ALongReadShowsTheCallersProgressMessage()
        {
            string a = TestFiles.Write(TestFiles.Sample);
            var progress = new ProgressMessage();
            string created = null;
            // The creator is static, so it is cleared in finally to keep it from reaching other
            // tests.
            LogLibTools.TheProgressMessageCreator = (from, to, step) => { created = from + " " + to + " " + step; return progress; };
            try
            {
                using (var merged = new MergedFileStream(new[] { new MergeableComponent(a, "A", TimeSpan.Zero) }, false))
                {
                    // Asked for 10000001 bytes, Read gives only what the merged stream holds.
                    Assert.Equal(merged.Length, merged.Read(new byte[10000001], 0, 10000001));
                }
            }
            finally
            {
                LogLibTools.TheProgressMessageCreator = null;
            }
            // The creator is expected to get 0, the requested count 10000001, and 10.
            Assert.Equal("0 10000001 10", created);
            Assert.Equal("Show", progress.Calls.First());
            // The first pulse reports 0.
            Assert.Equal("Pulse 0", progress.Calls[1]);
            Assert.Equal("Close", progress.Calls.Last());
        }

        [Fact]
        public void RollingFileStreamReadsAcrossParts()
        {
            var parts = new[] { TestFiles.WriteText("11111"), TestFiles.WriteText("22222"), TestFiles.WriteText("33333") };
            using (var stream = new RollingFileStream(parts))
            {
                byte[] buffer = new byte[20];
                // Starting at 3 in the first 5-byte file, 10 bytes are "11", then "22222", then
                // "333", ending at 13; 2 bytes remain, and then Read gives 0.
                stream.Position = 3;
                Assert.Equal(10, stream.Read(buffer, 0, 10));
                Assert.Equal("1122222333", Encoding.ASCII.GetString(buffer, 0, 10));
                Assert.Equal(13, stream.Position);
                Assert.Equal(2, stream.Read(buffer, 0, 20));
                Assert.Equal("33", Encoding.ASCII.GetString(buffer, 0, 2));
                Assert.Equal(0, stream.Read(buffer, 0, 20));
            }
        }

        [Fact]
        public void LogReaderReadsARollingFileStream()
        {
            string[] s = TestFiles.Sample;
            string[] lines = new[] { "header" }.Concat(s).Concat(new[] { "trailer" }).ToArray();
            // The parts are: header, first and second; the detail line and third; fourth and
            // trailer. Offsets across them must match those of the single file.
            var parts = new[] { TestFiles.Write(lines.Take(3).ToArray()), TestFiles.Write(lines.Skip(3).Take(2).ToArray()), TestFiles.Write(lines.Skip(5).ToArray()) };
            using (var stream = new RollingFileStream(parts))
            {
                LogReader reader = new LogReader();
                Assert.Equal(7, reader.FindLineWithFirstDate(stream));
                Assert.Equal(7 + TestFiles.StartOf(4), reader.FindLineWithLastDate(stream));

                var read = new List<string>();
                // Each read hands back through pos where the next line starts, and the loop ends
                // at the stream length.
                for (long pos = 0; pos < stream.Length; )
                {
                    read.Add(reader.ReadLineForward(stream, pos, out pos));
                }
                Assert.Equal(lines, read);
            }
        }

        [Fact]
        public void SelfChecksRun()
        {
            // Runs the library's built-in checks; an exception from any of them fails the test.
            LogLib.Tests.TestMergedRecordData();
            LogLib.Tests.TestProduceNextMergedRecord();
            LogLib.Tests.TestRead();
            LogLib.Tests.TestRollingFileStream();
        }
    }
}
