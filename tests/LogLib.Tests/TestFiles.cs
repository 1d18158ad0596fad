/*
 * Writes the small log files the tests read, into a temporary folder, and opens them the way the
 * library does.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using LogLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LogLibTests
{
    internal static class TestFiles
    {
        // Five records; the second one spans two lines.
        public static readonly string[] Sample =
            {
                "15-03-08 15:11:44,000 [1] INFO App.Main - first",
                "15-03-08 15:11:45,500 [2] WARN App.Worker - second",
                "  detail of second",
                "15-03-08 15:11:46,000 [1] ERROR App.Main - third",
                "15-03-08 15:11:48,250 [3] INFO App.Db - fourth",
            };

        /// <summary>
        /// Built once when the class is first used and shared by every test; CreateDirectory also
        /// succeeds when the folder already exists.
        /// </summary>
        private static readonly string Folder =
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "LogLibTests")).FullName;

        public static string Write(params string[] lines)
        {
            // The trailing LF ends the last line too, so offsets match StartOf, which adds one
            // byte per line.
            return WriteText(string.Join("\n", lines) + "\n");
        }

        public static string WriteText(string text)
        {
            // A new GUID name gives each call its own file, so tests never reuse another test's
            // content.
            string fileName = Path.Combine(Folder, Guid.NewGuid() + ".log");
            File.WriteAllText(fileName, text);
            return fileName;
        }

        public static void Append(string fileName, string text)
        {
            // FileShare.ReadWrite lets this append while a stream from Open still holds the file.
            using (var stream = new FileStream(fileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
            {
                // ASCII maps each character to one byte, so offsets equal character counts;
                // non-ASCII characters become '?'.
                byte[] bytes = Encoding.ASCII.GetBytes(text);
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        public static SingleFileStream Open(string fileName)
        {
            return new SingleFileStream(new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        }

        // Start of the given line of Sample, LF line ends.
        public static long StartOf(int line)
        {
            // Counts physical lines, the detail line included: the first line is 47 characters, so
            // StartOf(0) is 0 and StartOf(1) is 48.
            return Sample.Take(line).Sum(l => l.Length + 1);
        }

        public static List<string> Messages(IEnumerable<VirtualLogRecord> records)
        {
            return records.Select(r => r.LogRecord.Message).ToList();
        }

        public static DateTime At(int second)
        {
            // At(44) is the first record's timestamp; the milliseconds in Sample cannot be
            // expressed here.
            return new DateTime(2015, 3, 8, 15, 11, second);
        }
    }
}
