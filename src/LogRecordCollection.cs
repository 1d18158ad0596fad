/*
 * Describes a readable range of a log stream and hands out one enumerator per collection. The
 * constructor creates that enumerator, and every GetEnumerator call returns the same object, so
 * separate loops share one position. Growing decides whether the end is the fixed EndPos or the
 * stream's current length. DateLogRecordCollection reuses StartPos and EndPos to hold seconds from
 * LogDate.ToLong instead of byte offsets.
 */
using System.Collections;
using System.Collections.Generic;

namespace LogLib
{
    /// <summary>
    /// Holds either a parsed LogRecord, or only the start and end byte positions of a line when the
    /// collection is Virtual.
    /// </summary>
    public class VirtualLogRecord
    {
        public LogRecord LogRecord;
        public long StartPos;
        public long EndPos;
    }

    // This class represents a stream of LogRecords (e.g. a file). The records can be iterated
    // using 'foreach'  (i.e. the class implements IEnumerable<VirtualLogRecord>)
    public class LogRecordCollection : IEnumerable<VirtualLogRecord>
    {
        public enum GrowingMode
        {
            // log file is not growing
            None = 1,

            // log file is growing and read till the last known pos
            Growing = 2,

            // log file is growing and needs to stop every X messages to refreh its length 
            GrowingDoDelay = 3,
        }

        public LogRecordCollection(ILogStream stream, long startPos, long endPos, GrowingMode growing)
            : this(stream, startPos, endPos)
        {
            // The base constructor has already set None; the requested mode replaces it here.
            Growing = growing;
        }

        protected LogRecordCollection(ILogStream stream, long startPos, long endPos)
        {
            Stream = stream;
            StartPos = startPos;
            EndPos = endPos;
            Growing = GrowingMode.None;
            // This single enumerator is returned by every GetEnumerator call. A new foreach
            // continues from where the last one stopped unless Reset is called.
            CurrentEnumerator = new LogRecordCollectionEnumerator(this);
        }

        // returns an iterator to the LogRecords stored in this instance
        public IEnumerator<VirtualLogRecord> GetIterator()
        {
            return CurrentEnumerator;
        }

        // Needed for implementing IEnumerable. Do not call directly; use GetIterator instead.
        IEnumerator<VirtualLogRecord> IEnumerable<VirtualLogRecord>.GetEnumerator()
        {
            return GetIterator();
        }

        // Needed for implementing IEnumerable
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetIterator();
        }

        public ILogStream Stream { get; private set; }
        public long StartPos { get; private set; }

        // even if growing this can be updated, meaning that an enumerator will stop at that position
        public long EndPos
        {
            get
            {
                // In either growing mode the end follows the stream's current length, and the
                // stored value is used only in None mode.
                return Growing == GrowingMode.None ? mEndPos : Stream.Length;
            }
            set
            {
                mEndPos = value;
            }
        }
       
        // returns the position of the next line (or EndPos if there is no such line)
        public long CurPos { get { return CurrentEnumerator.IsDisposed ? EndPos : CurrentEnumerator.CurPos; } }

        // returns whether this object returns the actual LogRecords, or positions within the file
        public virtual bool Virtual { get; set; }

        public GrowingMode Growing { get; private set; }

        /// <summary>
        /// The enumerator checks this at the start of each MoveNext and stops when it is set.
        /// </summary>
        public bool LoadingCanceled { get; set; }

        protected LogRecordCollectionEnumerator CurrentEnumerator;
        private long mEndPos;
    }

    public class DateLogRecordCollection : LogRecordCollection, IEnumerable<VirtualLogRecord>
    {
        public DateLogRecordCollection(ILogStream stream, System.DateTime startDate, System.DateTime endDate)
            : base(stream, LogDate.ToLong(startDate), LogDate.ToLong(endDate))
        {
            // Replaces the byte-range enumerator that the base constructor created.
            CurrentEnumerator = new DateLogRecordCollectionEnumerator(this);
        }

        // Not relevant for DateLogRecordCollection
        public override bool Virtual
        {
            // The getter always returns false, so a value given to the setter is never read back
            // here.
            get { return false; }
            set { base.Virtual = value; }
        }

        // Needed for implementing IEnumerable
        IEnumerator<VirtualLogRecord> IEnumerable<VirtualLogRecord>.GetEnumerator()
        {
            // Returns the date enumerator; interface calls reach its own MoveNext and Current.
            return CurrentEnumerator;
        }

        // Needed for implementing IEnumerable
        IEnumerator IEnumerable.GetEnumerator()
        {
            return CurrentEnumerator;
        }
    }
}
