/*
 * Checks how LogRecordCollection and DateLogRecordCollection walk a log stream: which records a
 * byte range yields, what positions virtual records carry, how the growing modes pick up appended
 * lines or wait for them until loading is canceled, and how a date range is cut out. Each test
 * writes a file with the TestFiles helpers and opens it as a SingleFileStream. The growing tests
 * append to that same file while an enumerator stays open, so the order of MoveNext and append
 * calls matters.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LogLib;
using Xunit;

namespace LogLibTests
{
    public class EnumerationTests
    {
        /// <summary>
        /// Dated 15:11:49,000, after the last sample record at 48,250, so appending it keeps the
        /// file in date order.
        /// </summary>
        private const string Fifth = "15-03-08 15:11:49,000 [1] INFO App.Main - fifth";

        [Fact]
        public void EnumeratesTheRecordsOfARange()
        {
            SingleFileStream stream = TestFiles.Open(TestFiles.Write(TestFiles.Sample));
            var collection = new LogRecordCollection(stream, 0, stream.Length, LogRecordCollection.GrowingMode.None);
            List<LogRecord> records = collection.Select(r => r.LogRecord).ToList();
            // The undated continuation line comes back as a record of its own, with the whole
            // line, leading spaces included, as its message.
            Assert.Equal(new[] { "first", "second", "  detail of second", "third", "fourth" }, records.Select(r => r.Message));
            Assert.Equal("15-03-08 15:11:45,500", records[1].LogDate.ToString());
            Assert.Null(records[2].LogDate);
            // After a full enumeration the collection's current position is the end of the stream.
            Assert.Equal(stream.Length, collection.CurPos);

            // Stops once a line ends past EndPos, here in the middle of the first line.
            collection = new LogRecordCollection(stream, 0, 10, LogRecordCollection.GrowingMode.None);
            // Take(5) bounds the check, so a collection that failed to stop could not run on.
            Assert.Equal(new[] { "first" }, TestFiles.Messages(collection.Take(5)));

            // An empty range has no record.
            collection = new LogRecordCollection(stream, stream.Length, stream.Length, LogRecordCollection.GrowingMode.None);
            Assert.Empty(collection.Take(5));
        }

        [Fact]
        public void VirtualRecordsGiveLinePositions()
        {
            SingleFileStream stream = TestFiles.Open(TestFiles.Write(TestFiles.Sample));
            // With Virtual set, records carry no parsed LogRecord, only their byte positions.
            var collection = new LogRecordCollection(stream, 0, stream.Length, LogRecordCollection.GrowingMode.None) { Virtual = true };
            var positions = collection.Select(r => (r.LogRecord == null) + " " + r.StartPos + "-" + r.EndPos).ToList();
            // Each record is expected to end where the next line starts, so EndPos includes the
            // line break.
            var expected = Enumerable.Range(0, 5).Select(i => "True " + TestFiles.StartOf(i) + "-" + TestFiles.StartOf(i + 1));
            Assert.Equal(expected, positions);
        }

        /// <summary>
        /// Moves a fresh iterator through as many records as the sample has lines, asserting each
        /// one exists, and returns it on the last record so callers can test what follows.
        /// </summary>
        private static IEnumerator<VirtualLogRecord> SkipSample(LogRecordCollection collection)
        {
            IEnumerator<VirtualLogRecord> records = collection.GetIterator();
            for (int i = 0; i < TestFiles.Sample.Length; i++)
            {
                Assert.True(records.MoveNext());
            }
            return records;
        }

        [Fact]
        public void GrowingCollectionSeesAppendedRecords()
        {
            string fileName = TestFiles.Write(TestFiles.Sample);
            SingleFileStream stream = TestFiles.Open(fileName);
            // In Growing mode a false MoveNext at the current end does not finish the enumerator;
            // a later MoveNext sees lines appended in between.
            var collection = new LogRecordCollection(stream, 0, stream.Length, LogRecordCollection.GrowingMode.Growing);
            IEnumerator<VirtualLogRecord> records = SkipSample(collection);
            Assert.False(records.MoveNext());

            TestFiles.Append(fileName, Fifth + "\n");
            Assert.True(records.MoveNext());
            Assert.Equal("fifth", records.Current.LogRecord.Message);
            Assert.False(records.MoveNext());

            // Started at the current length, it follows only new lines.
            collection = new LogRecordCollection(stream, stream.Length, stream.Length, LogRecordCollection.GrowingMode.Growing);
            // Started at the current length, the iterator reads none of the earlier records.
            records = collection.GetIterator();
            Assert.False(records.MoveNext());
            TestFiles.Append(fileName, "15-03-08 15:11:50,000 [1] INFO App.Main - sixth\n");
            Assert.True(records.MoveNext());
            Assert.Equal("sixth", records.Current.LogRecord.Message);
        }

        [Fact]
        public void GrowingDoDelayWaitsForRecordsUntilCanceled()
        {
            string fileName = TestFiles.Write(TestFiles.Sample);
            SingleFileStream stream = TestFiles.Open(fileName);
            var collection = new LogRecordCollection(stream, 0, stream.Length, LogRecordCollection.GrowingMode.GrowingDoDelay);
            IEnumerator<VirtualLogRecord> records = SkipSample(collection);

            // The append runs 300 ms later on another task; in GrowingDoDelay mode the MoveNext
            // below waits until the new line arrives.
            Task.Delay(300).ContinueWith(t => TestFiles.Append(fileName, Fifth + "\n"));
            Assert.True(records.MoveNext());
            Assert.Equal("fifth", records.Current.LogRecord.Message);

            // Canceling is what lets the next MoveNext return false; without it the call would
            // keep waiting for more lines.
            Task.Delay(300).ContinueWith(t => collection.LoadingCanceled = true);
            Assert.False(records.MoveNext());
        }

        [Fact]
        public void CanceledLoadingGivesNoRecord()
        {
            SingleFileStream stream = TestFiles.Open(TestFiles.Write(TestFiles.Sample));
            // Canceled before enumeration starts, the collection yields nothing even though the
            // stream is full of records.
            var collection = new LogRecordCollection(stream, 0, stream.Length, LogRecordCollection.GrowingMode.None) { LoadingCanceled = true };
            Assert.Empty(collection);
        }

        [Fact]
        public void DateLogRecordCollectionGivesTheRecordsBetweenTheDates()
        {
            SingleFileStream stream = TestFiles.Open(TestFiles.Write(TestFiles.Sample));
            // From 15:11:45 to 15:11:46: "first" at 44,000 is left out, "second" at 45,500 comes
            // with its detail line, and "third" at exactly 46,000 is included.
            var collection = new DateLogRecordCollection(stream, TestFiles.At(45), TestFiles.At(46));
            Assert.Equal(new[] { "second", "  detail of second", "third" }, TestFiles.Messages(collection));

            // The undated line before the range is skipped, also after Reset.
            collection = new DateLogRecordCollection(stream, TestFiles.At(46), TestFiles.At(48));
            Assert.Equal(new[] { "third", "fourth" }, TestFiles.Messages(collection));
            // The same records are expected again after a Reset.
            collection.GetIterator().Reset();
            Assert.Equal(new[] { "third", "fourth" }, TestFiles.Messages(collection));
        }

        [Theory]
        [InlineData("no dates\nat all\n", 0)]
        [InlineData("15-03-08 15:11:44,000 [1] INFO A.B - early\n  detail\n", 0)]
        [InlineData("15-03-08 15:11:46,000 [1] INFO A.B - one\n15-03-08 15:11:47,000 [1] INFO A.B - two\n\n", 2)]
        public async Task DateLogRecordCollectionStopsAtTheEndOfTheStream(string text, int count)
        {
            SingleFileStream stream = TestFiles.Open(TestFiles.WriteText(text));
            var collection = new DateLogRecordCollection(stream, TestFiles.At(45), TestFiles.At(50));
            // Count runs on a task that races a 5 s delay, so a collection that kept waiting at
            // the end of the stream fails Assert.Same instead of stalling the test.
            Task<int> counting = Task.Run(() => collection.Count());
            Assert.Same(counting, await Task.WhenAny(counting, Task.Delay(5000)));
            Assert.Equal(count, await counting);
        }
    }
}
