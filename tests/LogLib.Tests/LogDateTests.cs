/*
 * Pins down LogDate parsing, printing, shifting and comparing, and how
 * LogRecordCollectionEnumerator.ParseLine splits a line into date, thread, level, class and
 * message. The expected values show that ToString prints a date in the layout it was parsed from,
 * fraction width included. DateTime holds the value shifted by the millisecond delta given to
 * Parse or AddDelta.
 */
using System;
using LogLib;
using Xunit;

namespace LogLibTests
{
    public class LogDateTests
    {
        [Fact]
        public void ParsesPrintsShiftsAndComparesADate()
        {
            LogDate date = LogDate.Parse("15-03-08 15:11:44,123 [1] INFO App.Main - text", 0);
            Assert.Equal(TestFiles.At(44).AddMilliseconds(123), date.DateTime);
            // Size is the number of characters the date takes: 21 for "15-03-08 15:11:44,123".
            Assert.Equal(21, date.Size);
            Assert.Equal("15-03-08 15:11:44,123", date.ToString());

            LogDate earlier = LogDate.Parse("15-03-08 15:11:44,122", 0);
            Assert.True(LogDate.Compare(earlier, date) < 0);
            Assert.True(LogDate.Compare(date, earlier) > 0);
            Assert.Equal(0, LogDate.Compare(date, LogDate.Parse("15-03-08 15:11:44,123", 0)));
            // A null date orders before any date.
            Assert.True(LogDate.Compare(null, date) < 0);

            // 44,123 plus 900 ms carries into the next second: 45,023.
            date.AddDelta(900);
            Assert.Equal("15-03-08 15:11:45,023", date.ToString());
            Assert.Equal(TestFiles.At(45).AddMilliseconds(23), date.DateTime);

            // ToLong counts whole seconds from BaseDateTime, so 90.7 s gives 90.
            Assert.Equal(90, LogDate.ToLong(LogDate.BaseDateTime.AddSeconds(90.7)));
            // The file name form is yyMMddHHmmss with no separators.
            Assert.Equal("150308151144", LogDate.ToFileNameString(TestFiles.At(44)));
        }

        [Fact]
        public void ParseRules()
        {
            Assert.Null(LogDate.Parse("hello", 0));
            Assert.Null(LogDate.Parse("", 0));

            // Six fraction digits are rounded to milliseconds and printed back as they were.
            LogDate micro = LogDate.Parse("2015-03-08 15:11:44.123456 x", 0);
            Assert.Equal(TestFiles.At(44).AddMilliseconds(123), micro.DateTime);
            Assert.Equal("15-03-08 15:11:44.123456", micro.ToString());

            // No fraction.
            LogDate plain = LogDate.Parse("15-03-08 15:11:44 [1] x", 0);
            // Without a fraction the date takes 17 characters.
            Assert.Equal(17, plain.Size);
            Assert.Equal("15-03-08 15:11:44", plain.ToString());

            // A line that is only a date still gets the delta.
            Assert.Equal(TestFiles.At(46), LogDate.Parse("15-03-08 15:11:44", 2000).DateTime);

            // A negative delta borrows from the second.
            LogDate shifted = LogDate.Parse("15-03-08 15:11:44,100", -200);
            // 44,100 minus 200 ms is 43,900.
            Assert.Equal("15-03-08 15:11:43,900", shifted.ToString());
            // The six-digit form keeps its width when shifted: .100000 becomes 43.900000.
            Assert.Equal("15-03-08 15:11:43.900000", LogDate.Parse("15-03-08 15:11:44.100000", -200).ToString());

            // Two fraction digits are not added to the date but still order equal dates.
            LogDate twelve = LogDate.Parse("15-03-08 15:11:44,12", 0);
            Assert.Equal(TestFiles.At(44), twelve.DateTime);
            // The fraction text ,12 still orders before ,13 even though both dates have the same
            // DateTime.
            Assert.True(LogDate.Compare(twelve, LogDate.Parse("15-03-08 15:11:44,13", 0)) < 0);

            LogDate compact = LogDate.Parse("150308-151144 x", 0);
            // The compact yyMMdd-HHmmss form is also read.
            Assert.Equal(TestFiles.At(44), compact.DateTime);

            LogDate syslog = LogDate.Parse("Mar  8 15:11:44 host x", 0);
            // The syslog form carries no year, so the current year is expected.
            Assert.Equal(new DateTime(DateTime.Now.Year, 3, 8, 15, 11, 44), syslog.DateTime);
        }

        [Fact]
        public void ParseLineSplitsALogLine()
        {
            // After the date come the thread in brackets, the level word, the class up to " - ",
            // and the message as the rest.
            LogRecord record = LogRecordCollectionEnumerator.ParseLine("15-03-08 15:11:44,000 [12] INFO App.Main - hello world", 0);
            Assert.Equal("15-03-08 15:11:44,000", record.LogDate.ToString());
            Assert.Equal("12", record.Thread);
            Assert.Equal("INFO", record.Level);
            Assert.Equal("App.Main", record.Class);
            Assert.Equal("hello world", record.Message);
        }

        /// <summary>
        /// The cases are: no " - " leaves the class empty, and a colon after two spaces also ends
        /// the class. An unclosed bracket makes the whole remainder the message. A level word alone
        /// becomes the message. An undated line is all message, with its leading spaces kept.
        /// </summary>
        [Theory]
        [InlineData("15-03-08 15:11:44,000 [1] ERROR disk full", "1", "ERROR", "", "disk full")]
        [InlineData("15-03-08 15:11:44,000 [1] INFO  App.Main: text", "1", "INFO", "App.Main", "text")]
        [InlineData("15-03-08 15:11:44,000 [1 INFO x", "", "", "", "[1 INFO x")]
        [InlineData("15-03-08 15:11:44,000 [1] WARN", "1", "", "", "WARN")]
        [InlineData("  detail of second", "", "", "", "  detail of second")]
        public void ParseLineRules(string line, string thread, string level, string className, string message)
        {
            LogRecord record = LogRecordCollectionEnumerator.ParseLine(line, 0);
            Assert.Equal(thread, record.Thread);
            Assert.Equal(level, record.Level);
            Assert.Equal(className, record.Class);
            Assert.Equal(message, record.Message);
        }
    }
}
