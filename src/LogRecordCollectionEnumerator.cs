/*
 * Walks a LogRecordCollection line by line with LogReader.ReadLineForward, keeping the start of
 * the current line and the start of the next one. MoveNext stops when the next start reaches or
 * passes the collection's EndPos. In GrowingDoDelay mode it instead sleeps and reads EndPos again, which then
 * follows the stream length, so it waits until the file grows or loading is canceled. Current
 * either returns the line's byte range or parses the line, adding the merged-stream prefix to the
 * message. ParseLine and ParseLogRecord split a line into date, thread, level, class and message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace LogLib
{
    // This class implement the iterator to the LogRecordCollection
    public class LogRecordCollectionEnumerator : IEnumerator<VirtualLogRecord>
    {
        private const int GROWING_DELAY = 1000; // ms

        public LogRecordCollectionEnumerator(LogRecordCollection collection)
        {
            mCollection = collection;
            
            // This is null unless the stream is a MergedFileStream, and only then are messages
            // prefixed.
            mMergedFileStream = mCollection.Stream as MergedFileStream;
           
            Reset();
        }

        void IDisposable.Dispose()
        {
            // Only sets a flag, which the collection's CurPos reads.
            mIsDisposed = true;
        }

        public void Reset()
        {
            mCurStartPos = mCollection.StartPos;
            // Nothing is read yet, so an empty range yields no record.
            mCurEndPos = mCollection.StartPos;
            mPrevStartPos = -1;
            mIsDisposed = false;
        }

        public bool MoveNext()
        {
            while (true)
            {
                if (mCollection.LoadingCanceled)
                {
                    // The File was choosen again to reload, so the current enumerator disposed
                    return false;
                }

                // The end of the last line read reaches or passes EndPos once the whole range has
                // been consumed.
                if (mCurEndPos < mCollection.EndPos)
                {
                    break;
                }

                // In Growing and None modes it stops at the current end; a later MoveNext can
                // continue once the stream has grown.
                if (mCollection.Growing != LogRecordCollection.GrowingMode.GrowingDoDelay)
                {
                    return false;
                }
                // Growing collection needs to rediscover the EndPos pos
                Thread.Sleep(GROWING_DELAY);
            }

            // The out value is the start of the following line, and it becomes the next read
            // position.
            mLine = mReader.ReadLineForward(mCollection.Stream, mCurStartPos, out mCurEndPos);
            mLinePos = mCurStartPos;
            mPrevStartPos = mCurStartPos;
            mCurStartPos = mCurEndPos;
            return true;
        }

        object IEnumerator.Current
        {
            get { return Current; }
        }

        public VirtualLogRecord Current
        {
            get
            {
                if (mCollection.Virtual)
                {
                    // Returns the byte range of the line just read without parsing it.
                    return new VirtualLogRecord { StartPos = mPrevStartPos, EndPos = mCurStartPos };
                }
                // The stream supplies a millisecond offset for this position, and LogDate.Parse
                // adds it to the date.
                LogRecord record = ParseLine(mLine, mCollection.Stream.GetDelta(mLinePos));
                {
                    string msgPrefix = "";
                    if (mMergedFileStream != null)
                    {
                        // The prefix is looked up by the line's start position, so each merged
                        // line can show its own source.
                        msgPrefix += mMergedFileStream.GetPrefix(mPrevStartPos);

                        if (record.Message != null && !string.IsNullOrEmpty(msgPrefix))
                        {
                            record.Message = msgPrefix + " " + record.Message;
                        }
                    }
                    return new VirtualLogRecord { LogRecord = record };
                }
            }
        }

        public bool IsDisposed
        {
            get { return mIsDisposed; }
        }

        public virtual long CurPos
        {
            get { return mCurEndPos; }
        }

        // Takes a (non empty) line from a log file and returns a LogRecord that its content
        // represents the corresponding log record
        public static LogRecord ParseLine(string line, int delta)
        {
            LogRecord record = new LogRecord();
            LogDate date = LogDate.Parse(line, delta);
            if (date == null)
            {
                record.Message = line;
            }
            else
            {
                record.LogDate = date;
                ParseLogRecord(line.Substring(date.Size), record);
            }
            return record;
        }

        // Returns the log record from its content in the stream, which is following the date.
        // Returns the thread, the log message and the log level of this record.
        private static void ParseLogRecord(string line, LogRecord logRecord)
        {
            int len = line.Length;

            // Format: " [thread] log (class) comments "
            // Example: " [66] INFO  LogManager.Factory - Factory path is pointing d:\winNmsRelease\ConfigSourceFiles\"

            // shortest possible line is "x"
            if (len <= 1)
            {
                logRecord.Message = line.Substring(0);
                return;
            }

            int pos = 1;
            int posEnd = 0;

            // " [thread]"
            if (line[pos] == '[')
            {
                // An empty "[]" yields an empty thread.
                posEnd = line.IndexOf(']', 2);
                if (posEnd != -1)
                {
                    // Interning makes repeated thread, level and class values share one string
                    // instance across records.
                    logRecord.Thread = String.Intern(line.Substring(pos + 1, posEnd - (pos + 1)));
                    // One character after ']' is skipped, taken to be a space.
                    pos = posEnd + 2;       // up to space after ']'
                }
                else
                {
                    // unknown format
                    logRecord.Message = line.Substring(1);
                    return;
                }
            }

            // empty line?
            if (len <= pos)
            {
                logRecord.Message = "";
                return;
            }

            // "log"
            posEnd = line.IndexOf(' ', pos);
            if (posEnd == -1)
            {
                // unknown format
                logRecord.Message = line.Substring(pos);
                return;
            }

            logRecord.Level = String.Intern(line.Substring(pos, posEnd - pos));
            pos = posEnd+1;

            posEnd = pos;
            // Skips any run of spaces, colons and dashes after the level, such as the double space
            // after "INFO".
            while (posEnd < len && (line[posEnd] == ' ' || line[posEnd] == ':' || line[posEnd] == '-'))
            {
                posEnd++;
            }
            pos = posEnd;
            if (pos == len)
            {
                return;
            }

            posEnd = pos;
            // The token ends at a space or a colon.
            while (posEnd < len && line[posEnd] != ' ' && line[posEnd] != ':')
            {
                posEnd++;
            }
            string classOrText = line.Substring(pos, posEnd - pos);

            // Only a token containing a dot counts as a class. Otherwise it stays at the start of
            // the message, so "ERROR disk full" gives the message "disk full".
            if (classOrText.IndexOf('.') != -1)
            {
                logRecord.Class = String.Intern(classOrText);
                pos = posEnd+1;
                if (pos >= len)
                {
                    return;
                }
            }

            // A single leading space, or a leading "- ", is dropped from the message.
            if (len - pos >= 1 && line[pos] == ' ')
                pos++;
            else if (len - pos >= 2 && line[pos] == '-' && line[pos + 1] == ' ')
            {
                pos += 2;
            }
            logRecord.Message = line.Substring(pos);
        }

        protected readonly LogRecordCollection mCollection;
        private readonly MergedFileStream mMergedFileStream;
        protected long mCurStartPos;
        protected long mCurEndPos;
        protected readonly LogReader mReader = new LogReader();
        private long mPrevStartPos;
        protected string mLine;
        protected long mLinePos;
        private bool mIsDisposed;
    }
}
