/*
 * Static entry points that combine LogReader and SingleFileStream. GetLogFileDateRange returns the
 * dates of a file's first and last dated lines, truncated to seconds. CreateLogRecordCollection
 * narrows a stream to the byte range whose lines fall within a date range and wraps that range in
 * a non-growing LogRecordCollection. The overload that takes several names sorts the files by
 * first date and yields each file's records in turn. Failures come back as null with an out
 * message, or as LogMasterException in the multi-file overload.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace LogLib
{
    public class LogLibTools
    {
        public static Func<int, int, int, IProgressMessage> TheProgressMessageCreator;

        public static Tuple<DateTime, DateTime> GetLogFileDateRange(string fileName, out string errorMessage)
        {
            Tuple<DateTime, DateTime> retVal = null;
            errorMessage = null;
            SingleFileStream stream = null;
            try
            {
                // FileShare.ReadWrite lets the file be read while another process still has it
                // open for writing.
                stream = new SingleFileStream(new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                LogReader logReader = new LogReader();
                long pos = logReader.FindLineWithFirstDate(stream);
                // A position equal to the stream length means no line had a date.
                if (pos == stream.Length)
                {
                    errorMessage = string.Format("File {0} does not contain dates.", fileName);
                    return null;
                }
                DateTime firstDate = logReader.ReadDate(stream, pos).DateTimeNoMilliSeconds();

                pos = logReader.FindLineWithLastDate(stream);
                DateTime lastDate = logReader.ReadDate(stream, pos).DateTimeNoMilliSeconds();

                retVal = new Tuple<DateTime, DateTime>(firstDate, lastDate);
            }
            catch (Exception e)
            {
                errorMessage = string.Format("Error processing log file {0}: {1}", fileName, e.Message);
            }
            finally
            {
                // The stream is closed on every path; after an exception retVal stays null and
                // only errorMessage is set.
                if (stream != null)
                {
                    stream.Close();
                }
            }
            return retVal;
        }

        public static LogRecordCollection CreateLogRecordCollection(string fileName, DateTime dateFrom, DateTime dateTo, out string errorMessage)
        {
            LogRecordCollection col = null;
            errorMessage = null;
            try
            {
                // On success the returned collection reads from this stream. When the inner
                // overload throws it closes the stream; when it returns null it is closed here.
                FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                col = CreateLogRecordCollection(stream, dateFrom, dateTo, out errorMessage);
                if (col == null)
                    stream.Close();
            }
            catch (Exception)
            {
                // The inner overload sets its message before rethrowing, and since errorMessage is
                // the same out variable, this prefixes the file name to that text.
                errorMessage = string.Format("File {0} - {1}", fileName, errorMessage);
            }
            return col;
        }

        public static LogRecordCollection CreateLogRecordCollection(Stream inStream, DateTime dateFrom, DateTime dateTo, out string errorMessage)
        {
            LogRecordCollection col = null;
            SingleFileStream stream = null;
            errorMessage = null;
            try
            {
                stream = new SingleFileStream(inStream);
                LogReader logReader = new LogReader();
                long pos = logReader.FindLineWithFirstDate(stream);
                if (pos == stream.Length)
                {
                    errorMessage = "no dates";
                    return null;
                }
                DateTime firstDate = logReader.ReadDate(stream, pos).DateTimeNoMilliSeconds();
                long endPos = logReader.FindLineWithLastDate(stream);
                DateTime lastDate = logReader.ReadDate(stream, endPos).DateTimeNoMilliSeconds();

                // The whole file lies outside the range. Example: a file spanning 10:00-11:00 with
                // dateFrom 12:00 is rejected.
                if (dateFrom > lastDate || dateTo < firstDate)
                {
                    errorMessage = string.Format("spans {0} - {1} period, which is outside the given range", firstDate,
                                                 lastDate);
                    return null;
                }

                long startPos;
                // A search is only needed when the range starts after the file's first date.
                if (dateFrom > firstDate)
                {
                    startPos = logReader.FindLineWithGreaterOrEqualDate(stream, pos, endPos, dateFrom);
                }
                else
                {
                    startPos = pos;
                }
                if (dateTo < lastDate)
                {
                    // This finds the start of the last line dated at or before dateTo. Reading
                    // that line forward gives the position just after it, which becomes the
                    // exclusive end.
                    long startOfLaterLine = logReader.FindLineWithSmallerOrEqualDate(stream, pos, endPos, dateTo);
                    logReader.ReadLineForward(stream, startOfLaterLine, out endPos);
                }
                else
                {
                    // The range ends just after the last dated line.
                    logReader.ReadLineForward(stream, endPos, out endPos);
                }
                col = new LogRecordCollection(stream, startPos, endPos, LogRecordCollection.GrowingMode.None);
            }
            catch (Exception e)
            {
                errorMessage = string.Format("Error: {0}", e.Message);
                if (stream != null)
                {
                    stream.Close();
                }
                // The stream is closed because no collection will own it. The exception still
                // reaches the caller, with errorMessage already set.
                throw;
            }
            return col;
        }

        private class RangeComparer : IComparer<Tuple<string, DateTime, DateTime>>
        {
            public int Compare(Tuple<string, DateTime, DateTime> range1, Tuple<string, DateTime, DateTime> range2)
            {
                // Only the first dates are compared.
                return DateTime.Compare(range1.Item2, range2.Item2);
            }
        }

        /// <summary>
        /// This is an iterator, so no file is opened until enumeration starts. A file that fails
        /// then raises LogMasterException part-way through enumeration.
        /// </summary>
        public static IEnumerable<VirtualLogRecord> CreateLogRecordCollection(string[] fileNames)
        {
            List<Tuple<string, DateTime, DateTime>> fileDateRanges = new List<Tuple<string, DateTime, DateTime>>();
            foreach (string fileName in fileNames)
            {
                string msg;
                Tuple<DateTime, DateTime> dates = LogLibTools.GetLogFileDateRange(fileName, out msg);
                if (dates == null)
                {
                    throw new LogMasterException(msg);
                }

                fileDateRanges.Add(new Tuple<string, DateTime, DateTime>(fileName, dates.Item1, dates.Item2));
            }

            // sorting by first date
            Tuple<string, DateTime, DateTime>[] result = fileDateRanges.ToArray();
            Array.Sort(result, new RangeComparer());

            // now we go through the files in the order of their first date
            for (int i = 0; i < fileNames.Length; i++)
            {
                string msg;
                // Each file's own first and last dates are passed as the range, so each file is
                // read in full.
                LogRecordCollection col = LogLibTools.CreateLogRecordCollection(result[i].Item1, result[i].Item2, result[i].Item3, out msg);
                if (col == null)
                {
                    throw new LogMasterException(msg);
                }

                // Files are read one after another, not interleaved, so records from files with
                // overlapping periods are not merged by date.
                foreach (VirtualLogRecord logRecord in col)
                {
                    yield return logRecord;
                }
            }
        }

        public static DateTime? FindLastDate(Stream stream)
        {
            DateTime? dateTime = null;
            try
            {
                // Any failure, including a stream with no dates, yields null. The stream is left
                // open for the caller.
                SingleFileStream fileStream = new SingleFileStream(stream);
                var logReader = new LogReader();
                long pos = logReader.FindLineWithLastDate(fileStream);
                dateTime = logReader.ReadDate(fileStream, pos).DateTimeNoMilliSeconds();
            }
            catch
            {
            }
            return dateTime;
        }

    }
}
