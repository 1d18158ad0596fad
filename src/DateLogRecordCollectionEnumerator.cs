/*
 * Enumerates a DateLogRecordCollection by date instead of by byte range. It reads from the start
 * of the stream and skips lines until the first dated line at or after the start second. Undated
 * lines after that point are returned as continuation lines, and enumeration ends at the first
 * dated line later than the end second. CurPos reports the seconds value of the latest dated line
 * instead of a file position.
 */
using System.Collections.Generic;

namespace LogLib
{
    /// <summary>
    /// Listing the interface again makes calls through it use the MoveNext, Current and Reset
    /// declared here, not the base members they hide.
    /// </summary>
    internal class DateLogRecordCollectionEnumerator : LogRecordCollectionEnumerator, IEnumerator<VirtualLogRecord>
    {
        public DateLogRecordCollectionEnumerator(LogRecordCollection collection) : base(collection)
        {
            // The base constructor ran only the base Reset, so the fields declared here are set
            // now.
            Reset();
        }

        public void Reset()
        {
            base.Reset();
            // Current time is at the start date
            mCurPos = 0;
            mReachedStartDate = false;
            // ToLong of the base date is 0, so this starts the current date at 0 seconds.
            mCurDate = LogDate.ToLong(LogDate.BaseDateTime);
        }

        public bool MoveNext()
        {
            if (mCollection.LoadingCanceled)
            {
                // The File was choosen again to reload, so the current enumerator disposed
                return false;
            }
            // The previous dated line already passed the end second.
            if (mCurDate > mCollection.EndPos)
            {
                return false;
            }

            long logDateSeconds;
            while (true)
            {
                // Stops at the stream's current length, also when the lines read so far held no
                // dated line in range.
                if (mCurPos == mCollection.Stream.Length)
                {
                    return false;
                }

                long nextPos;
                mLine = mReader.ReadLineForward(mCollection.Stream, mCurPos, out nextPos);
                mLinePos = mCurPos;
                mCurPos = nextPos;

                // Empty lines are skipped, even inside the range.
                if (mLine.Length == 0)   // empty line
                    continue;

                LogDate logDate = LogDate.Parse(mLine, mCollection.Stream.GetDelta(mLinePos));
                if (logDate == null)
                {
                    // Undated lines are dropped before the range starts and returned once inside
                    // it.
                    if (!mReachedStartDate)
                        continue;       // still looking for the first valid line in the range
                    else
                        return true;    // multi line message, so don't count as new date (find a valid one)
                }

                logDateSeconds = LogDate.ToLong(logDate.DateTime);
                // Dated lines earlier than the start second are skipped, also after the range has
                // been reached.
                if (logDateSeconds >= mCollection.StartPos)
                {
                    break;
                }
            }
            // The line past the end is consumed and not returned. Example: with end 100 and a line
            // at 101, this returns false, and later calls return false at the check above.
            if ((mCurDate = logDateSeconds) > mCollection.EndPos)
            {
                return false;
            }

            mReachedStartDate = true;
            return true;
        }

        public VirtualLogRecord Current
        {
            get
            {
                return new VirtualLogRecord { LogRecord = ParseLine(mLine, mCollection.Stream.GetDelta(mLinePos)) };
            }
        }

        public override long CurPos
        {
            // Seconds since BaseDateTime of the latest dated line read.
            get { return mCurDate; }
        }

        private long mCurPos;
        private long mCurDate;
        private bool mReachedStartDate;

    }
}
