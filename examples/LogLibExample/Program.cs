/*
 * Example caller of LogLib: prints each file's date range, its records between two dates, and,
 * for two files or more, their records merged by date with a prefix per file.
 * Usage: LogLibExample <from> <to> <file1.log> [<file2.log> ...], dates as yyyy-MM-dd HH:mm:ss.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using LogLib;

namespace LogLibExample
{
    public class Program
    {
        /// <summary>
        /// The first two arguments must be dates in exactly the yyyy-MM-dd HH:mm:ss layout, or
        /// ParseExact throws a FormatException; every later argument is taken as a log file name.
        /// </summary>
        public static void Main(string[] args)
        {
            DateTime from = DateTime.ParseExact(args[0], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            DateTime to = DateTime.ParseExact(args[1], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            // Each call below overwrites this out parameter, so it is read only right after the
            // call that returned null.
            string error;

            for (int i = 2; i < args.Length; i++)
            {
                // Gives null and sets error when the file has no dates or cannot be read, so
                // either the range or the message is printed.
                Tuple<DateTime, DateTime> range = LogLibTools.GetLogFileDateRange(args[i], out error);
                Console.WriteLine(range != null ? string.Format("{0}: {1} .. {2}", args[i], range.Item1, range.Item2) : error);
            }

            for (int i = 2; i < args.Length; i++)
            {
                Console.WriteLine("Records of {0} between {1} and {2}:", args[i], from, to);
                // A null collection means nothing in the file fits the range or the file failed;
                // the message is printed and the next file is tried.
                LogRecordCollection records = LogLibTools.CreateLogRecordCollection(args[i], from, to, out error);
                if (records == null)
                {
                    Console.WriteLine(error);
                    continue;
                }
                foreach (VirtualLogRecord record in records)
                {
                    LogRecord r = record.LogRecord;
                    Console.WriteLine("{0} | {1} | {2} | {3} | {4}", r.LogDate, r.Thread, r.Level, r.Class, r.Message);
                }
                // The collection holds its stream open, so it is closed here once every record has
                // been printed.
                records.Stream.Close();
            }

            // Merging needs at least two files, which is four arguments once the two dates are
            // counted.
            if (args.Length < 4)
                return;

            List<MergeableComponent> components = new List<MergeableComponent>();
            for (int i = 2; i < args.Length; i++)
            {
                // The file at args[2] gets prefix "A", args[3] gets "B", and so on; a zero delta
                // leaves its dates unshifted.
                components.Add(new MergeableComponent(args[i], ((char)('A' + i - 2)).ToString(), TimeSpan.Zero));
            }
            Console.WriteLine("Merged:");
            // CheckAndPrepareFilesForMerging leaves out files it cannot use, such as a missing
            // one, and the using block disposes the merged stream.
            using (MergedFileStream merged = new MergedFileStream(MergedFileStream.CheckAndPrepareFilesForMerging(components.ToArray()), false))
            {
                // The range 0..Length with GrowingMode.None walks the whole merged stream once and
                // stops at its end.
                foreach (VirtualLogRecord record in new LogRecordCollection(merged, 0, merged.Length, LogRecordCollection.GrowingMode.None))
                {
                    Console.WriteLine(record.LogRecord);
                }
            }
        }
    }
}
