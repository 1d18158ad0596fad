/*
 * Merges several log files into one virtual byte stream ordered by record date, and also joins
 * rolled-over files end to end. MergedFileStream holds one ComponentData per file; each one walks
 * its file's records through a LogRecordCollection and reads raw bytes through a second file
 * handle. Reading merges lazily. ProduceNextMergedRecord keeps taking the earliest pending record
 * and appends a MergedRecordData that maps the record's merged offset to its component and
 * component offset. Read then copies bytes by binary-searching that map. SingleFileStream wraps
 * one stream with a fixed date delta, and RollingFileStream maps a global offset onto a list of
 * files laid end to end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LogLib
{
    /// <summary>
    /// Presents the merged files as one ILogStream whose length is the sum of the component file
    /// lengths. Merged records are produced only as far as reads need them, so mMergedRecordDatas
    /// and mLastPosInMerged only grow.
    /// </summary>
    public class MergedFileStream : ILogStream, IDisposable
    {
        /// <summary>
        /// Per-file cursor holding the file's current record, the offset just past it (CurPos) and
        /// its length, so the current record starts at CurPos - CurRecordLength.
        /// </summary>
        internal class ComponentData
        {
            public ComponentData(MergeableComponent mergeableComponent, bool growing)
            {
                MergeableComponent = mergeableComponent;
                // The record-reading handle and the raw-bytes handle are separate FileStreams
                // opened with FileShare.ReadWrite. Another process may keep writing the file, and
                // record iteration does not move the position that Read uses.
                mStream = new SingleFileStream(new FileStream(mergeableComponent.FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), MergeableComponent.Delta);

                LogReader logReader = new LogReader();
                // FindLineWithFirstDate returns the stream length when the file looks binary or
                // holds no dated line.
                long logRecordStartPos = logReader.FindLineWithFirstDate(mStream);

                if (logRecordStartPos == mStream.Length)
                {
                    mStream.Close();
                    mStream = null;
                }

                StartPos = logRecordStartPos;

                // EndPos becomes the offset just past the last dated line, because
                // ReadLineForward's endPos is the start of the following line.
                long logRecordEndPos = logReader.FindLineWithLastDate(mStream);
                long nextLogRecordStartPos;
                logReader.ReadLineForward(mStream, logRecordEndPos, out nextLogRecordStartPos);
                EndPos = nextLogRecordStartPos;

                // Growing mode follows the constructor flag, and the iterator is primed at once so
                // a new component already has its first record loaded.
                mLogRecordCollection = new LogRecordCollection(mStream, 0, mStream.Length,
                       growing ? LogRecordCollection.GrowingMode.Growing : LogRecordCollection.GrowingMode.None);
                mIterator = mLogRecordCollection.GetIterator();
                MoveNext();

                mStreamForRead = new FileStream(mergeableComponent.FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            }

            /// <summary>
            /// Advances to the next record. Its length is how far the collection's CurPos moved
            /// since the previous record, so the byte spans of consecutive records are contiguous.
            /// When the iterator is exhausted, LogRecord becomes null and CurPos stays put;
            /// ProduceNextMergedRecord retries such components on every call.
            /// </summary>
            public void MoveNext()
            {
                long prevLogRecordPos = CurPos;

                if (mIterator.MoveNext())
                {
                    LogRecord = mIterator.Current;
                    // Because CurPos starts at 0, the first record's span begins at file offset 0.
                    // For example, collection positions 120 then 300 give lengths 120 and 180.
                    CurRecordLength = mLogRecordCollection.CurPos - prevLogRecordPos;
                    CurPos += CurRecordLength;
                }
                else
                {
                    LogRecord = null;
                }
            }

            public bool RecordIsValid
            {
                get { return LogRecord != null; }
            }

            /// <summary>
            /// Current size of the file, taken from the raw handle, so the merged Length follows a
            /// growing file.
            /// </summary>
            public long Length
            {
                get { return mStreamForRead.Length; }
            }

            /// <summary>
            /// The SingleFileStream returns the same delta for every position, so the argument 0 is
            /// arbitrary.
            /// </summary>
            public int Delta
            {
                get
                {
                    return mStream.GetDelta(0);
                }
            }

            /// <summary>
            /// Seeks the raw handle before each read, so callers pass absolute offsets within this
            /// file.
            /// </summary>
            public int Read(long position, byte[] buffer, int offset, int count)
            {
                mStreamForRead.Position = position;
                return mStreamForRead.Read(buffer, offset, count);
            }

            public void Close()
            {
                if (mStream != null)
                {
                    mStream.Close();
                    mStream = null;
                }

                if (mStreamForRead != null)
                    mStreamForRead.Close();
            }

            public long StartPos { get; private set; }
            public long EndPos { get; private set; }

            public VirtualLogRecord LogRecord
            {
                get;
                set;
            }

            public long CurPos { get; private set; }
            public long CurRecordLength { get; private set; }

            public MergeableComponent MergeableComponent { get; private set; }

            private ILogStream mStream;
            private readonly Stream mStreamForRead;
            private readonly LogRecordCollection mLogRecordCollection;
            private readonly IEnumerator<VirtualLogRecord> mIterator;
        }

        /// <summary>
        /// Components whose file cannot be opened or scanned are dropped silently. Indices in
        /// mComponentsData, which ComponentIndex refers to, can therefore differ from indices in
        /// the components array.
        /// </summary>
        public MergedFileStream(MergeableComponent[] components, bool growing)
        {
            IList<ComponentData> componentDatas = new List<ComponentData>();
            for (int i = 0; i < components.Length; i++)
            {
                try
                {
                    componentDatas.Add(new ComponentData(components[i], growing));
                }
                catch (Exception)
                {
                }
            }

            mComponentsData = componentDatas.ToArray();
        }

        public long Length
        {
            get
            {
                return mComponentsData.Sum(cd => cd.Length);
            }
        }

        /// <summary>
        /// First extends the merge until it covers Position + count or every component is
        /// exhausted. It then copies record by record from the component files into buffer and
        /// advances Position as it goes.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            if (buffer.Length < offset + count)
                throw new ArgumentException(string.Format("Buffer overflow: buffer length={0} offset={1} count={2}",
                    buffer.Length, offset, count));

            IProgressMessage pm = null;
            // A progress message appears only when more than 10,000,000 merged bytes still have to
            // be produced and a creator is registered. Its range values are cast to int, and
            // cancelling it throws from the loop.
            if (Position + count - mLastPosInMerged > 10000000 && LogLibTools.TheProgressMessageCreator != null )
            {
                pm = LogLibTools.TheProgressMessageCreator((int)mLastPosInMerged, (int)Position + count, 10);
                pm.Show();
            }

            try
            {
                while (mLastPosInMerged < Position + count)
                {
                    if (pm != null && pm.Canceled)
                        throw new Exception("Operation canceled by user.");

                    if (pm != null)
                        pm.Pulse(() => (int)mLastPosInMerged);

                    ProduceNextMergedRecord();

                    // Stops early when no component has a pending record, so a read past the end
                    // of all data returns fewer bytes.
                    if (mComponentsData.All(cd => !cd.RecordIsValid))
                        break;
                }
            }
            finally
            {
                if (pm != null)
                    pm.Close();
            }

            // Clamps the count to the bytes actually merged. For example, Position 900, count 500
            // and mLastPosInMerged 1200 leave a count of 300.
            count = Math.Min(count, (int)(mLastPosInMerged - Position));

            // Finds the merged record that contains Position. Only the first record copied can
            // start mid-record; each later one is read from its start, because Position by then
            // equals its PosInMerged.
            int index = GetMergeDataIndex(Position);

            int countTotalRead = 0;

            long length = Length;

            // Length is read again from the files, so the loop also stops when the requested range
            // would run past the current total file size.
            while (count > 0 && Position + count <= length)
            {
                MergedRecordData mrd = mMergedRecordDatas[index];

                long positionInRecord = Position - mrd.PosInMerged;

                // Reads the rest of the record or the remaining count, whichever is smaller.
                int lenToRead = (int)Math.Min(MergedRecordLength(index) - positionInRecord, count);

                int lenRead = mComponentsData[mrd.ComponentIndex].Read(
                        mrd.PosInComponent + positionInRecord, buffer, offset, lenToRead);

                // A short read from a component throws instead of returning a partial count.
                if (lenRead != lenToRead)
                    throw new InvalidOperationException(string.Format("lenRead={0} lenToRead={1} offset={2} count={3}",
                        lenRead, lenToRead, offset, count));

                count -= lenRead;
                offset += lenRead;
                Position += lenRead;
                countTotalRead += lenRead;
                index++;
            }

            return countTotalRead;
        }

        public long Position
        {
            get { return mPosition; }
            set
            {
                // Only an upper bound is checked. Length is the sum of current file sizes, so
                // shrinking files can make a formerly valid position fail.
                if (value > Length)
                    throw new InvalidOperationException("Position > Length; probably some mergeable files have been recreated.");
                mPosition = value;
            }
        }

        public void Close()
        {
            for (int i = 0; i < mComponentsData.Length; i++)
                mComponentsData[i].Close();
        }

        /// <summary>
        /// Returns the delta of the component that supplied the merged record containing pos;
        /// ReadDate passes this value to LogDate.Parse.
        /// </summary>
        public int GetDelta(long pos)
        {
            int index = GetMergeDataIndex(pos);
            return mComponentsData[mMergedRecordDatas[index].ComponentIndex].Delta;
        }

        public void Dispose()
        {
            Close();
        }

        public static MergeableComponent[] CheckAndPrepareFilesForMerging(MergeableComponent[] inMergeableComponents)
        {
            // Check existence of log files
            return inMergeableComponents.Where(imc => File.Exists(imc.FileName)).ToArray();
        }

        /// <summary>
        /// Returns the prefix of the component whose record contains position, found the same way
        /// as in GetDelta.
        /// </summary>
        public string GetPrefix(long position)
        {
            int index = GetMergeDataIndex(position);
            return mComponentsData[mMergedRecordDatas[index].ComponentIndex].MergeableComponent.Prefix;
        }

        /// <summary>
        /// A record's length is the gap to the next record's merged start; the last record ends at
        /// mLastPosInMerged.
        /// </summary>
        private long MergedRecordLength(int mergedRecordIndex)
        {
            if (mergedRecordIndex < mMergedRecordDatas.Count - 1)
                return mMergedRecordDatas[mergedRecordIndex + 1].PosInMerged - mMergedRecordDatas[mergedRecordIndex].PosInMerged;

            return mLastPosInMerged - mMergedRecordDatas[mergedRecordIndex].PosInMerged;
        }

        /// <summary>
        /// Appends one merged record. It refills empty components, picks a component, records where
        /// that component's current record lies in the component and in the merged stream, then
        /// advances the component. It does nothing once every component is exhausted.
        /// </summary>
        internal void ProduceNextMergedRecord()
        {
            for (short i = 0; i < mComponentsData.Length; i++)
            {
                ComponentData cd = mComponentsData[i];
                if (!cd.RecordIsValid)
                    cd.MoveNext();
            }

            // If the last chosen component's current record has a null LogDate, that component is
            // taken again without comparing dates. Undated lines therefore stay after the dated
            // record they follow instead of being mixed with other files.
            short iMin = -1;

            // If a specific record is duplicated in some stream and is followed by a record with logDate = null - choose the specific record.
            if (mLastMergedComponentIndex != -1 && mComponentsData[mLastMergedComponentIndex].RecordIsValid && mComponentsData[mLastMergedComponentIndex].LogRecord.LogRecord.LogDate == null)
                iMin = mLastMergedComponentIndex;
            else
            {
                LogDate minLogDate = null;
                for (short i = 0; i < mComponentsData.Length; i++)
                {
                    ComponentData cd = mComponentsData[i];
                    if (!cd.RecordIsValid)
                        continue;
                    // Keeps the first component with the smallest date. Ties go to the lower
                    // index, because only a strictly smaller date replaces the minimum.
                    if (iMin == -1 || LogDate.Compare(cd.LogRecord.LogRecord.LogDate, minLogDate) < 0)
                    {
                        iMin = i;
                        minLogDate = cd.LogRecord.LogRecord.LogDate;
                    }
                }
            }

            if (iMin != -1)
            {
                mLastMergedComponentIndex = iMin;

                // PosInComponent is the start of the component's current record, CurPos -
                // CurRecordLength. For example, CurPos 300 and length 180 give 120.
                mMergedRecordDatas.Add(new MergedRecordData(iMin, mComponentsData[iMin].CurPos - mComponentsData[iMin].CurRecordLength, mLastPosInMerged));
                mLastPosInMerged += mComponentsData[iMin].CurRecordLength;
                mComponentsData[iMin].MoveNext();
            }
        }

        /// <summary>
        /// Binary search on PosInMerged, which works because records are appended in increasing
        /// merged order. A miss yields the complement of the insertion point, and one less than
        /// that is the record starting before pos. For example, starts 0, 100 and 250 with pos 180
        /// give ~2 - 1 = 1. An empty list gives -1.
        /// </summary>
        private int GetMergeDataIndex(long posInMerged)
        {
            int index = mMergedRecordDatas.BinarySearch(new MergedRecordData(0, 0, posInMerged), mMergeRecordDataComparer);

            if (index < 0)
                index = ~index - 1;

            return index;
        }

        /// <summary>
        /// Merged record map in increasing PosInMerged order, with an initial capacity of 100000.
        /// </summary>
        internal readonly CompactList<MergedRecordData> mMergedRecordDatas = new CompactList<MergedRecordData>(100000);
        internal readonly ComponentData[] mComponentsData;
        private readonly MergeRecordDataComparer mMergeRecordDataComparer = new MergeRecordDataComparer();
        /// <summary>
        /// Merged-stream offset just past the last produced record, which is how many merged bytes
        /// are available.
        /// </summary>
        internal long mLastPosInMerged;
        /// <summary>
        /// Stays -1 until the first record is merged, which turns off the undated-record rule.
        /// </summary>
        private short mLastMergedComponentIndex = -1;
        private long mPosition;
    }

    /// <summary>
    /// Maps one merged record to its component index and byte offsets; its length is implied by the
    /// next entry.
    /// </summary>
    internal class MergedRecordData
    {
        public MergedRecordData(short componentIndex, long posInComponent, long posInMerge)
        {
            ComponentIndex = componentIndex;
            PosInComponent = posInComponent;
            PosInMerged = posInMerge;
        }

        public short ComponentIndex { get; private set; }
        public long PosInComponent { get; private set; }
        public long PosInMerged { get; private set; }
    }

    /// <summary>
    /// Orders only by PosInMerged, so GetMergeDataIndex can search with a key whose other fields
    /// are zero.
    /// </summary>
    internal class MergeRecordDataComparer : IComparer<MergedRecordData>
    {
        public int Compare(MergedRecordData lhs, MergedRecordData rhs)
        {
            return Comparer<long>.Default.Compare(lhs.PosInMerged, rhs.PosInMerged);
        }
    }

    /// <summary>
    /// ILogStream over one stream that reports the same delta for every position.
    /// </summary>
    public class SingleFileStream : ILogStream
    {
        private readonly System.IO.Stream mStream;
        private readonly int mDelta;

        public SingleFileStream(System.IO.Stream stream)
        {
            mStream = stream;
        }

        public SingleFileStream(System.IO.Stream stream, TimeSpan delta) : this(stream)
        {
            // Delta is stored as whole milliseconds in an int; the one-argument constructor leaves
            // it at 0.
            mDelta = (int)delta.TotalMilliseconds;
        }

        public long Length
        {
            get { return mStream.Length; }
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            return mStream.Read(buffer, offset, count);
        }

        public long Position
        {
            get { return mStream.Position; }
            set { mStream.Position = value; }
        }

        public void Close()
        {
            mStream.Close();
        }

        public int GetDelta(long pos)
        {
            return mDelta;
        }
    }

    /// <summary>
    /// Presents several files as one stream, laid end to end in the order given, and tracks a
    /// current file index plus an offset within that file.
    /// </summary>
    internal class RollingFileStream : ILogStream, IDisposable
    {
        private struct FileData
        {
            public FileData(string file, long startPosition)
                : this()
            {
                File = file;
                // Opened with FileShare.Read, so opening fails if another process has the file
                // open for writing. The length is captured once, here.
                Stream = new System.IO.FileStream(file, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
                Length = Stream.Length;
                StartPosition = startPosition;
            }

            public string File { get; private set; }
            public System.IO.Stream Stream { get; private set; }
            public long Length { get; private set; }
            public long StartPosition { get; private set; }
        }

        /// <summary>
        /// Each file's StartPosition is the total length of the files before it. For example,
        /// lengths 100 and 50 give starts 0 and 100 and a Length of 150.
        /// </summary>
        public RollingFileStream(string[] files)
        {
            IList<FileData> fileDatas = new List<FileData>();

            try
            {
                foreach (string file in files)
                {
                    FileData fd = new FileData(file, Length);
                    fileDatas.Add(fd);

                    Length += fd.Length;
                }
            }
            catch (Exception)
            {
                // A file that cannot be opened fails the whole stream, so the files already opened
                // are closed.
                foreach (FileData fd in fileDatas)
                    fd.Stream.Close();
                throw;
            }

            mFiles = fileDatas.ToArray();
        }

        public long Length { get; private set; }

        /// <summary>
        /// Copies from the current file up to its captured length, then continues at offset 0 of
        /// the next file until count bytes are copied or the last file ends. The offset within the
        /// current file is updated only when the read ends inside that file.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            int totalRead = 0;
            while (true)
            {
                int countRead = Math.Min(count, (int)(mFiles[mCurrentFile].Length - mPositionInCurrentFile));
                mFiles[mCurrentFile].Stream.Position = mPositionInCurrentFile;
                mFiles[mCurrentFile].Stream.Read(buffer, offset, countRead);
                count -= countRead;
                offset += countRead;
                totalRead += countRead;
                if (count == 0 || mCurrentFile == mFiles.Length - 1)
                {
                    mPositionInCurrentFile += countRead;
                    break;
                }
                ++mCurrentFile;
                mPositionInCurrentFile = 0;
            }
            return totalRead;
        }

        public long Position
        {
            get
            {
                return mFiles[mCurrentFile].StartPosition + mPositionInCurrentFile;
            }
            set
            {
                FileAndPositionInFileFromGlobalPosition(value, out mCurrentFile, out mPositionInCurrentFile);
            }
        }

        public void Close()
        {
            foreach (FileData fd in mFiles)
                fd.Stream.Close();
        }

        /// <summary>
        /// No date delta applies to rolled files.
        /// </summary>
        public int GetDelta(long pos)
        {
            return 0;
        }

        public void Dispose()
        {
            Close();
        }

        private void FileAndPositionInFileFromGlobalPosition(long globalPosition, out int fileIndex,
            out long positionInFile)
        {
            if (globalPosition > Length)
                throw new ArgumentException();

            int i;
            // Picks the first file whose range contains the position. A position exactly on a
            // boundary matches the earlier file: for example, 100 with starts 0 and 100 selects
            // file 0 at its end.
            for (i = 0; i < mFiles.Length; ++i)
            {
                if (mFiles[i].StartPosition <= globalPosition &&
                    (i == mFiles.Length - 1 || mFiles[i + 1].StartPosition >= globalPosition))
                {
                    break;
                }
            }

            if (i < mFiles.Length)
            {
                fileIndex = i;
                positionInFile = globalPosition - mFiles[fileIndex].StartPosition;
            }
            else
            {
                fileIndex = i - 1;
                positionInFile = mFiles[fileIndex].Length;
            }
        }

        private readonly FileData[] mFiles;
        internal int mCurrentFile;
        internal long mPositionInCurrentFile;
    }
}
