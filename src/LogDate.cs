/*
 * Parses the timestamp at the start of a log line by trying a list of formats. It then reads an
 * optional run of fraction digits after one separator character and adds them to the DateTime at
 * millisecond precision. Size records how many characters the timestamp used, so callers can cut
 * off the rest of the line. The raw digits, width and separator are kept so that ToString can
 * print the fraction back as it appeared. The format list is static, shared by every caller, and
 * reordered after each successful parse.
 */
using System;
using System.Text;

namespace LogLib
{
    public class LogDate
    {
        /// <summary>
        /// Zero point for ToLong, so ToLong(BaseDateTime) is 0.
        /// </summary>
        public static DateTime BaseDateTime = new DateTime(2001,1,1);

		public int Size
        {
            // Example: "yyyy-MM-dd HH:mm:ss,123" gives 19 + 1 separator + 3 digits = 23
            // characters.
            get { return (mTicksFormat == null ? mDateTimeSize : mDateTimeSize + 1 + mTicksSize); }
        }

		public DateTime DateTime { get; protected set; }

		public static DateTime DateTimeNoMilliSeconds(DateTime dt)
        {
            // Builds a new DateTime from the parts down to seconds, which drops any milliseconds.
            return new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second);
        }

        public DateTime DateTimeNoMilliSeconds()
        {
            return DateTimeNoMilliSeconds(DateTime);
        }

        // the most recently matched format is moved to the front, so it is tried first
        private static readonly string[] DateTimeFormats = new[]
            {
                "yyyy-MM-dd HH:mm:ss",
                "yy-MM-dd HH:mm:ss",
                "yyMMdd-HHmmss",
                "dd-MM-yyyy HH:mm:ss",
				"MMM dd HH:mm:ss",
				"MMM  d HH:mm:ss",
				"MMM d HH:mm:ss",
				"d/MM/yyyy h:mm:ss t",
            };

        public static LogDate Parse(string str, int delta)
        {
            DateTime dt = new DateTime();
            int i;
            for (i = 0; i < DateTimeFormats.Length; i++)
            {
                var format = DateTimeFormats[i];
                // Only a prefix of the format's length is tried, so any text after the timestamp
                // does not stop the match.
                if (str.Length >= format.Length)
                {
                    string substr = str.Substring(0, format.Length);
                    if (DateTime.TryParseExact(substr, format,
                                               null, System.Globalization.DateTimeStyles.None, out dt))
                    {
                        break;
                    }
                }
            }
            // The loop ran to the end, which means no format matched.
            if (i == DateTimeFormats.Length)
            {
                return null;    // could not parse
            }

            // found a matching format, so this item is now moved to index 0 of the format array
            LogDate res = new LogDate(dt);
            res.mDateTimeSize = DateTimeFormats[i].Length;
            // The matching format moves to the front, so the next line in the same format matches
            // on the first try.
            if (i != 0)
            {
                // swap with the first format
                var item = DateTimeFormats[i];
                DateTimeFormats[i] = DateTimeFormats[0];
                DateTimeFormats[0] = item;
            }

            // see if there is a ticks part
            if (str.Length == res.mDateTimeSize)
            {
                res.AddDelta(delta);
                return res;    // no ticks specified
            }

            // Skips exactly one separator character after the timestamp, whatever character it is.
            int pos = res.mDateTimeSize + 1;
            int start = pos;
            for (; pos < str.Length; pos++)
            {
                char ch = str[pos];
                if (ch < '0' || ch > '9')
                {
                    break;
                }
            }
            // The fraction is the run of digits up to the first non-digit, so "12:00:00.5 x" gives
            // width 1.
            res.mTicksSize = pos - start;
            if (res.mTicksSize != 0 && long.TryParse(str.Substring(start, res.mTicksSize), out res.mTicks))
            {
                // A format of zeros with the same width keeps leading zeros, so "045" prints back
                // as "045".
                res.mTicksFormat = "".PadRight(res.mTicksSize, '0');
                res.mTicksSeparator = str[start - 1];
                // Example: the 6 digits "123456" become 123456/1000.0 = 123.456, which rounds to
                // 123 ms. Widths other than 3, 6 or 9 stay in mTicks but are not added to
                // DateTime.
                switch (res.mTicksSize)
                {

                    case 3:
                        res.DateTime = res.DateTime.AddMilliseconds(res.mTicks);
                        break;
                    case 6:
                        res.DateTime = res.DateTime.AddMilliseconds(Math.Round(res.mTicks / 1000.0));
                        break;
                    case 9:
                        res.DateTime = res.DateTime.AddMilliseconds(Math.Round(res.mTicks / 1000000.0));
                        break;
                    default:
                        break; // ignore
                }
            }

            // Shifts the date by the caller's offset in milliseconds.
            res.AddDelta(delta);

            return res;
        }

        /// <summary>
        /// Moves DateTime by delta milliseconds and moves the raw fraction by the same amount at
        /// its own width, wrapped within one second. Example: width 3, fraction 900, delta 200
        /// gives (900+200)%1000 = 100.
        /// </summary>
        public void AddDelta(int delta)
        {
            if (delta == 0)
            {
                return;
            }
            DateTime += TimeSpan.FromMilliseconds(delta);

            switch (mTicksSize)
            {
                case 3:
                    mTicks = (mTicks + delta) % 1000L;
                    break;
                case 6:
                    mTicks = ((mTicks + (delta*1000L))%1000000L);
                    break;
                case 9:
                    mTicks = ((mTicks + (delta*1000000L))%1000000000L);
                    break;
            }
            // Example: a fraction of -200 at width 3 gets (200/1000+1)*1000 = 1000 added, which
            // gives 800; at width 6, -200000 gets 1000000 added.
            if (mTicks < 0)
            {
                // if negative, add 1 s at the fraction's width (so time will go to previous second)
                long modulus = (long)Math.Pow(10, mTicksSize);
                mTicks += (-mTicks/modulus + 1L)*modulus;
            }
        }

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            // Always prints a two-digit year, whatever format was parsed.
            builder.Append(DateTime.ToString("yy-MM-dd HH:mm:ss"));
            if (mTicksFormat != null)
            {
                builder.Append(mTicksSeparator);
                builder.Append(mTicks.ToString(mTicksFormat));
            }
            return builder.ToString();
        }

        public static string ToFileNameString(DateTime dateTime)
        {
            return dateTime.ToString("yyMMddHHmmss");
        }

        public static long ToLong(DateTime dt)
        {
            // Whole seconds since BaseDateTime, truncated; dates before 2001 give negative values.
            return (long) (dt - BaseDateTime).TotalSeconds;
        }

        /// <summary>
        /// Orders by DateTime, then by the raw fraction digits; a null date sorts before any date.
        /// </summary>
        public static int Compare(LogDate date1, LogDate date2)
        {
            if (date1 == null && date2 == null)
            {
                return 0;
            }
            if (date1 == null)
            {
                return -1;
            }
            if (date2 == null)
            {
                return 1;
            }
            if (date1.DateTime > date2.DateTime)
            {
                return 1;
            }
            if (date1.DateTime < date2.DateTime)
            {
                return -1;
            }
            // A date without a fraction counts as 0 here.
            long ticks1 = date1.mTicksFormat == null ? 0 : date1.mTicks;
            long ticks2 = date2.mTicksFormat == null ? 0 : date2.mTicks;
            if (ticks1 > ticks2)
            {
                return 1;
            }
            else if (ticks1 < ticks2)
            {
                return -1;
            }
            return 0;
        }

        private LogDate(DateTime dt)
        {
            DateTime = dt;
        }

        private int mDateTimeSize;
        private long mTicks;
        private string mTicksFormat;
        private char mTicksSeparator;
        private int mTicksSize;
    }
}
