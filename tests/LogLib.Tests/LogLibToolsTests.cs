/*
 * Covers the LogLibTools entry points: the date range of a file, cutting out the records between
 * two dates from a file or any stream, chaining several files in order of their first dates, and
 * finding the last date of a stream. The failing cases check the message returned through the out
 * parameter and that the file is closed again afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using LogLib;
using Xunit;

namespace LogLibTests
{
    public class LogLibToolsTests
    {
        [Fact]
        public void GetLogFileDateRangeGivesRangeOrMessage()
        {
            string error;
            Tuple<DateTime, DateTime> range = LogLibTools.GetLogFileDateRange(TestFiles.Write(TestFiles.Sample), out error);
            Assert.Equal(TestFiles.At(44), range.Item1);
            // The last sample record is at 15:11:48,250, yet the range is expected to end at
            // At(48), without milliseconds.
            Assert.Equal(TestFiles.At(48), range.Item2);
            Assert.Null(error);

            string noDates = TestFiles.Write("no dates", "here");
            Assert.Null(LogLibTools.GetLogFileDateRange(noDates, out error));
            Assert.Equal(string.Format("File {0} does not contain dates.", noDates), error);

            // A file that cannot be opened gives null and a message that starts with its name.
            Assert.Null(LogLibTools.GetLogFileDateRange("missing.log", out error));
            Assert.StartsWith("Error processing log file missing.log: ", error);
        }

        [Fact]
        public void CreateLogRecordCollectionCutsOutTheRecordsBetweenTheDates()
        {
            string fileName = TestFiles.Write(TestFiles.Sample);
            string error;
            var expected = new[] { "second", "  detail of second", "third" };
            // From 45 to 47: "second" at 45,500 with its detail and "third" at 46,000; "fourth" at
            // 48,250 lies after the end.
            Assert.Equal(expected, TestFiles.Messages(LogLibTools.CreateLogRecordCollection(fileName, TestFiles.At(45), TestFiles.At(47), out error)));

            // The same cut is expected from an in-memory copy of the file.
            using (var stream = new MemoryStream(File.ReadAllBytes(fileName)))
            {
                Assert.Equal(expected, TestFiles.Messages(LogLibTools.CreateLogRecordCollection(stream, TestFiles.At(45), TestFiles.At(47), out error)));
            }

            // A file that gives no collection is closed again, so it can be opened unshared.
            string other = TestFiles.Write(TestFiles.Sample);
            // 50..59 lies after every record, so no collection is made.
            Assert.Null(LogLibTools.CreateLogRecordCollection(other, TestFiles.At(50), TestFiles.At(59), out error));
            Assert.EndsWith("outside the given range", error);
            new FileStream(other, FileMode.Open, FileAccess.Read, FileShare.None).Close();

            string noDates = TestFiles.Write("no dates");
            Assert.Null(LogLibTools.CreateLogRecordCollection(noDates, TestFiles.At(0), TestFiles.At(59), out error));
            Assert.Equal("no dates", error);
            new FileStream(noDates, FileMode.Open, FileAccess.Read, FileShare.None).Close();
        }

        [Fact]
        public void CreateLogRecordCollectionOfFilesTakesThemInOrderOfFirstDate()
        {
            string later = TestFiles.Write(TestFiles.Sample);
            string earlier = TestFiles.Write("15-03-08 15:10:00,000 [1] INFO A.B - earliest");
            // "later" is passed first, but the file whose first date is earliest is read first.
            var messages = LogLibTools.CreateLogRecordCollection(new[] { later, earlier }).Select(r => r.LogRecord.Message).ToList();
            Assert.Equal(new[] { "earliest", "first", "second", "  detail of second", "third", "fourth" }, messages);

            string noDates = TestFiles.Write("no dates");
            // ToList enumerates the result, and by then a file without dates must have raised
            // LogMasterException.
            Assert.Throws<LogMasterException>(() => LogLibTools.CreateLogRecordCollection(new[] { later, noDates }).ToList());
        }

        [Fact]
        public void FindLastDateOfAStream()
        {
            using (var stream = new MemoryStream(Encoding.ASCII.GetBytes(string.Join("\n", TestFiles.Sample) + "\ntrailer\n")))
            {
                // The undated "trailer" line after the last record is passed over, and the date is
                // again expected without its 250 ms.
                Assert.Equal(TestFiles.At(48), LogLibTools.FindLastDate(stream));
            }
            using (var stream = new MemoryStream(Encoding.ASCII.GetBytes("no dates\n")))
            {
                Assert.Null(LogLibTools.FindLastDate(stream));
            }
        }
    }
}
