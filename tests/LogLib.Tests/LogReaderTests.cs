/*
 * Tests LogReader, which reads lines at byte offsets of a stream and searches them by date. It
 * covers line reading with \r\n, \n and no final break, the first and last dated lines, a date
 * read at a position, lines longer than 100000 bytes, zero bytes, and searches for a date bound
 * over records that span several lines. ReadLineForward hands back through endPos the offset where
 * the next line starts, and the loops chain calls on that value.
 */
using System;
using System.IO;
using System.Linq;
using LogLib;
using Xunit;

namespace LogLibTests
{
    public class LogReaderTests
    {
        [Fact]
        public void ReadsLinesFindsDatedLinesAndReadsDates()
        {
            SingleFileStream stream = TestFiles.Open(TestFiles.WriteText("ab\r\ncd\nef"));
            LogReader reader = new LogReader();
            long endPos;
            Assert.Equal("ab", reader.ReadLineForward(stream, 0, out endPos));
            // "ab\r\n" takes bytes 0..3, so the next line starts at 4; "cd\n" ends at 7, and "ef"
            // with no break ends at the stream length, 9.
            Assert.Equal(4, endPos);
            Assert.Equal("cd", reader.ReadLineForward(stream, 4, out endPos));
            Assert.Equal(7, endPos);
            Assert.Equal("ef", reader.ReadLineForward(stream, 7, out endPos));
            Assert.Equal(9, endPos);

            string[] lines = new[] { "header" }.Concat(TestFiles.Sample).Concat(new[] { "trailer" }).ToArray();
            stream = TestFiles.Open(TestFiles.Write(lines));
            // "header" plus its line break is 7 bytes, so the first dated line starts at 7.
            Assert.Equal(7, reader.FindLineWithFirstDate(stream));
            long last = reader.FindLineWithLastDate(stream);
            // The last dated line is the sample's fourth; the undated trailer after it is skipped.
            Assert.Equal(7 + TestFiles.StartOf(4), last);
            Assert.Equal("15-03-08 15:11:48,250", reader.ReadDate(stream, last).ToString());

            stream = TestFiles.Open(TestFiles.Write("no dates"));
            // No dated line gives -1 here.
            Assert.Equal(-1, reader.FindLineWithLastDate(stream));
        }

        [Fact]
        public void ABinaryFileHasNoFirstDate()
        {
            string fileName = TestFiles.WriteText("");
            File.WriteAllBytes(fileName, Enumerable.Range(0, 200).Select(i => (byte)i).ToArray());
            SingleFileStream stream = TestFiles.Open(fileName);
            // With no date found, the first-date search gives the stream length, 200, instead of
            // -1.
            Assert.Equal(200, new LogReader().FindLineWithFirstDate(stream));
        }

        [Fact]
        public void ALineOver100000BytesComesBackWhole()
        {
            string first = "15-03-08 15:11:44,000 [1] INFO A - first";
            // 150000 characters, well over the 100000 bytes named in the test.
            string longLine = "15-03-08 15:11:45,385 [1] INFO A - " + new string('x', 150000) + "END";
            string fileName = TestFiles.Write(first, longLine, "15-03-08 15:11:46,000 [1] INFO A - third");

            LogReader reader = new LogReader();
            SingleFileStream stream = TestFiles.Open(fileName);
            long endPos;
            Assert.Equal(longLine, reader.ReadLineForward(stream, first.Length + 1, out endPos));
            // The first line and its break, then the long line and its break: first.Length + 1 +
            // longLine.Length + 1.
            Assert.Equal(first.Length + longLine.Length + 2, endPos);
            Assert.Equal("15-03-08 15:11:46,000 [1] INFO A - third", reader.ReadLineForward(stream, endPos, out endPos));

            string error;
            var messages = TestFiles.Messages(LogLibTools.CreateLogRecordCollection(fileName, TestFiles.At(44), TestFiles.At(46), out error));
            // The long message is expected whole, up to its END marker.
            Assert.Equal(new[] { "A - first", "A - " + new string('x', 150000) + "END", "A - third" }, messages);
        }

        [Fact]
        public void AZeroByteBecomesASpace()
        {
            SingleFileStream stream = TestFiles.Open(TestFiles.WriteText("abc\0def\nnext\0\n"));
            LogReader reader = new LogReader();
            long endPos;
            // Each zero byte is read as a space, in the middle of a line and at its end alike.
            Assert.Equal("abc def", reader.ReadLineForward(stream, 0, out endPos));
            Assert.Equal("next ", reader.ReadLineForward(stream, endPos, out endPos));
        }

        [Fact]
        public void ReadDateBetweenForwardReadsKeepsTheLinesRight()
        {
            // 31 records, one per second from 15:11:00 to 15:11:30.
            string[] lines = Enumerable.Range(0, 31).Select(i => string.Format("15-03-08 15:11:{0:00},000 [1] INFO A.B - line {0}", i)).ToArray();
            SingleFileStream stream = TestFiles.Open(TestFiles.Write(lines));
            LogReader reader = new LogReader();
            long pos = 0;
            foreach (string line in lines)
            {
                // A date read at pos must not disturb the line read that follows at the same pos.
                Assert.Equal(line.Substring(0, 21), reader.ReadDate(stream, pos).ToString());
                Assert.Equal(line, reader.ReadLineForward(stream, pos, out pos));
            }
        }

        [Fact]
        public void DateSearchFindsRecordsOfSeveralLines()
        {
            // Records at even seconds, each followed by two undated lines.
            string[] lines = Enumerable.Range(0, 30).SelectMany(i => new[]
                {
                    string.Format("15-03-08 15:11:{0:00},500 [1] INFO A.B - record {0}", i * 2),
                    "  more",
                    "  and more",
                }).ToArray();
            SingleFileStream stream = TestFiles.Open(TestFiles.Write(lines));
            LogReader reader = new LogReader();
            long first = reader.FindLineWithFirstDate(stream);
            long last = reader.FindLineWithLastDate(stream);
            long endPos;

            // At(21) falls between 20,500 and 22,500, so the first line at or after it is the
            // 22,500 record.
            long pos = reader.FindLineWithGreaterOrEqualDate(stream, first, last, TestFiles.At(21));
            Assert.StartsWith("15-03-08 15:11:22,500", reader.ReadLineForward(stream, pos, out endPos));
            // At(20) lies before 20,500, so that record is found.
            pos = reader.FindLineWithGreaterOrEqualDate(stream, first, last, TestFiles.At(20));
            Assert.StartsWith("15-03-08 15:11:20,500", reader.ReadLineForward(stream, pos, out endPos));

            // The line at or before At(21) is the 20,500 record.
            pos = reader.FindLineWithSmallerOrEqualDate(stream, first, last, TestFiles.At(21));
            Assert.StartsWith("15-03-08 15:11:20,500", reader.ReadLineForward(stream, pos, out endPos));
            pos = reader.FindLineWithSmallerOrEqualDate(stream, first, last, TestFiles.At(58));
            // The last record is at 15:11:58,500, and its line is the expected result for At(58).
            Assert.Equal(last, pos);
        }
    }
}
