/*
 * Reads lines and their dates from an ILogStream and finds dated lines by scanning forward,
 * scanning backward or bisecting byte ranges. ReadLineForward keeps the unconsumed tail of its
 * last read in mBuffer, so consecutive calls whose startPos is the previous endPos do not re-read
 * the stream. FindLineStart and ReadDate overwrite mBuffer and clear the cached tail. The date searches combine FindLineStart, ReadLineForward and LogDate.Parse, and
 * they expect the lines at startPos and endPos to carry dates on either side of the target.
 */
using System;
using System.Text;

namespace LogLib
{
    public class LogReader
    {
        /// <summary>
        /// Chunk size for forward reads; up to mMaxReads chunks make up one line buffer.
        /// </summary>
        private static int mReadLen = 4000;
        /// <summary>
        /// mMaxReads is static and ReadLineForward doubles it when a line is longer, so the larger
        /// limit persists for all later reads of every reader.
        /// </summary>
        private static int mMaxReads = 25; // => Max log file record size: mReadLen * mMaxReads = 4000*25=100K
        private const int DATE_BUFFER_SIZE = 50;  // Should be large enough to hold the date at the start of a log line.

        // Returns line from next position;
        // can contain zeroes in the middle, but complete line is returned in this case.
        public string ReadLineForward(ILogStream stream, long startPos, out long endPos)
        {
            // ReadLineForwardInternal returns null only when no line break fits in the buffer. The
            // limit then doubles, the cache is dropped and the line is read again from startPos.
            // A buffer smaller than the limit, here or in a reader made before another one raised
            // it, grows to the limit first, keeping its cached bytes.
            while (true)
            {
                if (mBuffer.Length < mReadLen * mMaxReads)
                    Array.Resize(ref mBuffer, mReadLen * mMaxReads);
                string res = ReadLineForwardInternal(stream, startPos, out endPos);
                if (res != null)
                    return res;

                mBufferKnownStartPos = -1;
                mMaxReads *= 2;
            }
        }

        /// <summary>
        /// Returns the start of the first line that LogDate.Parse accepts, or the stream length
        /// when there is none or the file looks binary.
        /// </summary>
        public long FindLineWithFirstDate(ILogStream stream)
        {
            // 1000 characters should be enough for analysis of data format.
            const int maxBufSizeToAnalysis = 1000;
            int bufSize = maxBufSizeToAnalysis;
            byte[] buffer = new byte[maxBufSizeToAnalysis];
            bufSize = stream.Read(buffer, 0, bufSize);
            int countWrongChars = 0;

            int i;
            // Counts control bytes other than tab, LF and CR among the first 1000 bytes read; more
            // than 3 marks the stream as binary.
            for (i = 0; i < bufSize; i++)
            {
                byte b = buffer[i];
                if (b < ' ' && b != '\t' && b != '\n' && b != '\r')
                    countWrongChars++;
            }

            // Detect binary files
            long streamLength = stream.Length;
            if (countWrongChars > 3)
                return streamLength;

            // Walks the lines forward. Each line's endPos is the next line's start, so these
            // sequential reads reuse the cached tail in mBuffer.
            for (long logLineStart = 0; logLineStart < streamLength; )
            {
                long logLineEnd;
                string logLine = ReadLineForward(stream, logLineStart, out logLineEnd);

                if (DetectDate(logLine))
                    return logLineStart;

                logLineStart = logLineEnd;
            }

            return streamLength;
        }

        /// <summary>
        /// Steps backward one line at a time from the last byte: it finds the line containing the
        /// position, tests it, then moves to the byte before that line's start. It returns -1 if no
        /// line has a date. For example, with "A\nB\n" the first line tested starts at 2.
        /// </summary>
        public long FindLineWithLastDate(ILogStream stream)
        {
            long logLineStart = stream.Length - 1;
            while (logLineStart >= 0)
            {
                logLineStart = FindLineStart(stream, logLineStart);
                long logLineEnd;
                string logLine = ReadLineForward(stream, logLineStart, out logLineEnd);
                if (DetectDate(logLine))
                    return logLineStart;
                logLineStart = logLineStart - 1;
            }
            return -1;
        }

        /// <summary>
        /// Bisects between startPos (date below the target) and endPos (date at or above it) and
        /// returns endPos once no dated line lies between them. A startPos whose date equals the
        /// target is returned at once.
        /// </summary>
        public long FindLineWithGreaterOrEqualDate(ILogStream stream, long startPos, long endPos, DateTime dateTime)
        {
            // This function returns position of line with date >= input date.
            // Dates of line in positions startPos and endPos should be <= and >= correspondingly
            CheckInterval(stream, startPos, endPos, dateTime);
            DateTime dtStart = ReadDate(stream, startPos).DateTimeNoMilliSeconds();
            if (dtStart == dateTime)
                return startPos;

            while (true)
            {
                // If FindLineWithDate returns startPos, the interval holds no other dated line, so
                // endPos is the first line at or above the target.
                long middle = FindLineWithDate(stream, startPos, endPos);
                // this means that line length is big, 
                // and function finds same startPos
                if (middle == startPos)
                    return endPos;
                DateTime dtMiddle = ReadDate(stream, middle).DateTimeNoMilliSeconds();

                // Keeps the invariant that endPos is at or above the target and startPos is below
                // it.
                if (dtMiddle >= dateTime)
                    endPos = middle;
                else
                    startPos = middle;
            }
        }

        /// <summary>
        /// Mirror of the previous search. It returns endPos at once if its date equals the target;
        /// otherwise it narrows until no dated line lies between the bounds and returns startPos,
        /// the last line at or below the target.
        /// </summary>
        public long FindLineWithSmallerOrEqualDate(ILogStream stream, long startPos, long endPos, DateTime dateTime)
        {
            // This function returns position of line with date <= input date
            // Dates of line in positions startPos and endPos should be <= and >= correspondingly
            CheckInterval(stream, startPos, endPos, dateTime);

            DateTime dtEnd = ReadDate(stream, endPos).DateTimeNoMilliSeconds();
            if (dtEnd == dateTime)
                return endPos;

            while (true)
            {
                long middle = FindLineWithDate(stream, startPos, endPos);
                if (middle == startPos)
                    return startPos;
                DateTime dtMiddle = ReadDate(stream, middle).DateTimeNoMilliSeconds();

                if (dtMiddle <= dateTime)
                    startPos = middle;
                else
                    endPos = middle;
            }
        }

        /// <summary>
        /// Reads one line starting at startPos into mBuffer, replaces its line break (CR LF or LF)
        /// with a zero byte and sets endPos to the first byte after the LF. It returns null if no
        /// LF appears within mMaxReads chunks before the end of the stream.
        /// </summary>
        string ReadLineForwardInternal(ILogStream stream, long startPos, out long endPos)
        {
            bool needToRead = true;
            // On a cache hit, the previous call ended exactly at startPos, so the LF is searched
            // for in the buffered bytes between mBufferKnownStartPos and mBufferKnownEndPos.
            if (mBufferKnownStartPos != -1)
            {
                if (startPos == mFileKnownStartPos)
                {
                    int index = Array.IndexOf(mBuffer, (byte)'\n', mBufferKnownStartPos, mBufferKnownEndPos - mBufferKnownStartPos);
                    if (index != -1)
                    {
                        // convert line-break to a string terminator '\0'
                        int strLen;
                        if (index != 0 && mBuffer[index - 1] == '\r')
                        {
                            mBuffer[index - 1] = 0;
                            strLen = index - 1 - mBufferKnownStartPos;
                        }
                        else
                        {
                            mBuffer[index] = 0;
                            strLen = index - mBufferKnownStartPos;
                        }

                        index++; // move to next string
                        // endPos counts the bytes consumed from the cache, LF included. For
                        // example, a cached start of 10 and an LF at 25 give startPos + 16.
                        endPos = startPos + index - mBufferKnownStartPos;

                        int tempPos = mBufferKnownStartPos;
                        mBufferKnownStartPos = index;
                        // An exhausted cache is invalidated; otherwise the file offset of the next
                        // line is remembered.
                        if (mBufferKnownStartPos == mBufferKnownEndPos)
                            mBufferKnownStartPos = -1;
                        else
                            mFileKnownStartPos = endPos;

                        ReplaceNonPrintableBytes(tempPos, tempPos + strLen);
                        return Encoding.ASCII.GetString(mBuffer, tempPos, strLen);
                    }
                    else
                    {
                        // With no LF in the cached tail, the tail moves to the buffer start and
                        // the next chunk is appended after it without seeking.
                        needToRead = false;
                        // copy remaining part of buffer
                        Array.Copy(mBuffer, mBufferKnownStartPos, mBuffer, 0, mBufferKnownEndPos - mBufferKnownStartPos);
                    }
                }
                else
                    mBufferKnownStartPos = -1;
            }

            endPos = -1;
            int lineLen = 0;
            bool found = false;
            if (needToRead)
                stream.Position = startPos;

            long streamLength = stream.Length;
            // Fills consecutive mReadLen chunks of mBuffer until an LF is found, the stream ends
            // or mMaxReads chunks are used.
            for (int counter = 0; counter < mMaxReads && !found && stream.Position < streamLength; counter++)
            {
                int lenRead;
                if (!needToRead)
                {
                    // copyIndex is the number of cached bytes already at the buffer start;
                    // mChunkBuffer receives just enough to complete the first chunk.
                    int copyIndex = (int)(stream.Position - startPos);
                    lenRead = copyIndex + stream.Read(mChunkBuffer, 0, mReadLen - copyIndex);
                    Array.Copy(mChunkBuffer, 0, mBuffer, copyIndex, lenRead);
                    needToRead = true;
                }
                else
                    lenRead = stream.Read(mBuffer, mReadLen * counter, mReadLen);

                if (lenRead == 0)
                    break;

                int index = Array.IndexOf(mBuffer, (byte)'\n', mReadLen * counter, lenRead);
                if (index != -1)
                {
                    // convert line-break to an string-terminator '\0'
                    if (index != 0 && mBuffer[index - 1] == '\r')
                        mBuffer[lineLen = index - 1] = 0;
                    else
                        mBuffer[lineLen = index] = 0;

                    index++;
                    found = true;
                    // Buffer index 0 corresponds to startPos here, and the bytes after the LF
                    // become the cache for the next call.
                    endPos = startPos + index;
                    mBufferKnownStartPos = index;
                    mBufferKnownEndPos = mReadLen * counter + lenRead;
                }
            }

            if (!found)
            {
                long countRead = stream.Position - startPos;

                // A buffer filled without an LF is signalled with null so that ReadLineForward can
                // grow it.
                if (countRead == mReadLen * mMaxReads)
                    return null;

                // Otherwise the stream has ended, and the last line runs to the end of the stream
                // without a line break.
                mBuffer[lineLen = (int)countRead] = 0;
                endPos = startPos + countRead;
                mBufferKnownStartPos = -1;
            }

            mFileKnownStartPos = endPos;

            ReplaceNonPrintableBytes(0, lineLen);
            // The text is decoded as ASCII up to the line break, zero bytes included.
            return Encoding.ASCII.GetString(mBuffer, 0, lineLen);
        }

        /// <summary>
        /// Turns bytes below 32 into spaces from startPos up to endPos, so tabs, zero bytes and
        /// stray CR become spaces.
        /// </summary>
        void ReplaceNonPrintableBytes(int startPos, int endPos)
        {
            for (int i = startPos; i < endPos; i++)
            {
                if (mBuffer[i] < 32)
                    mBuffer[i] = (byte)' ';
            }

        }

        /// <summary>
        /// Returns the offset just after the last LF in the bytes before pos, or 0 if there is
        /// none, reading backward in mReadLen chunks. It overwrites mBuffer, so the forward cache
        /// is dropped first.
        /// </summary>
        long FindLineStart(ILogStream stream, long pos)
        {
            if (pos > stream.Length)
                throw new Exception();

            mBufferKnownStartPos = -1;
            while (pos > 0)
            {
                long ipos = Math.Max(0, pos - mReadLen);
                stream.Position = ipos;
                int len = (int)(pos - ipos);
                stream.Read(mBuffer, 0, len);

                int res = FindLastIndex(mBuffer, len - 1, len, (byte)'\n');
                if (res != -1)
                    return ipos + res + 1;
                pos = ipos;
            }
            return 0;
        }

        /// <summary>
        /// Returns the start of a dated line near the midpoint and strictly between startPos and
        /// endPos, or startPos when there is none. An interval of one byte returns an endpoint
        /// directly.
        /// </summary>
        long FindLineWithDate(ILogStream stream, long startPos, long endPos)
        {
            // Line, containing or starting from input position is found.
            // lines with positions startPos and endPos should have dates <= and >= than input date correspondingly.
            long middle = (startPos + endPos) / 2;
            if (middle == startPos || middle == endPos)
                return middle;

            long start = FindLineStart(stream, middle);
            long end;
            ReadLineForward(stream, start, out end);

            end = Math.Min(end, endPos);

            // We check lines, containing middle point also lines following them.
            // if this doesn't help, we always move to preceding line.
            while (true)
            {
                // Reaching both bounds means no dated line lies between them.
                if (start == startPos && end == endPos)
                    return start;

                string s;
                if (start != startPos)
                {
                    long s_end;
                    s = ReadLineForward(stream, start, out s_end);

                    if (DetectDate(s))
                        return start;
                }

                // Tests the line after the current end and moves end past it, so each pass widens
                // the search by one line in each direction.
                if (end != endPos)
                {
                    long iEnd = end;
                    s = ReadLineForward(stream, iEnd, out end);

                    if (DetectDate(s))
                        return iEnd;
                }

                if (start != startPos)
                    start = FindLineStart(stream, start - 1);
            }
        }

        void CheckInterval(ILogStream stream, long startPos, long endPos, DateTime dateTime)
        {
            DateTime dtStart = ReadDate(stream, startPos).DateTimeNoMilliSeconds();
            DateTime dtEnd = ReadDate(stream, endPos).DateTimeNoMilliSeconds();
        }

        /// <summary>
        /// Parses a date from the 49 bytes at pos, with control bytes turned into spaces, using the
        /// stream's delta for that position. It returns whatever LogDate.Parse returns.
        /// </summary>
        public LogDate ReadDate(ILogStream stream, long pos)
        {
            mBufferKnownStartPos = -1;
            stream.Position = pos;
            stream.Read(mBuffer, 0, DATE_BUFFER_SIZE - 1);

            mBuffer[DATE_BUFFER_SIZE - 1] = 0;
            ReplaceNonPrintableBytes(0, DATE_BUFFER_SIZE - 1);
            string s = Encoding.ASCII.GetString(mBuffer, 0, DATE_BUFFER_SIZE);

            return LogDate.Parse(s, stream.GetDelta(pos));
        }

        /// <summary>
        /// A line counts as dated when LogDate.Parse, called with delta 0, returns non-null.
        /// </summary>
        static bool DetectDate(string line)
        {
            return LogDate.Parse(line, 0) != null;
        }

        /// <summary>
        /// Both branches search backward from startIndex and return -1 when the value is absent.
        /// </summary>
        static int FindLastIndex(byte[] arr, int startIndex, int len, byte searchValue)
        {
            // For Unix, Array.FindLastIndex works dramatically slower than Array.IndexOf (and don't use startIndex and len).
            int res;
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                for (res = startIndex; res >= 0 && arr[res] != searchValue; res--)
                {
                    // no body
                }
            }
            else
                res = Array.FindLastIndex(arr, startIndex, len, b => b == searchValue);

            return res;
        }

        /// <summary>
        /// Line buffer of mReadLen * mMaxReads bytes at construction; ReadLineForward enlarges it
        /// whenever it is smaller than the current limit.
        /// </summary>
        private byte[] mBuffer = new byte[mReadLen * mMaxReads];
        private byte[] mChunkBuffer = new byte[mReadLen];

        /// <summary>
        /// Cache left by the previous forward read: the buffer range of unconsumed bytes and the
        /// stream offset of its first byte. A start of -1 means nothing is cached.
        /// </summary>
        private int mBufferKnownStartPos = -1;
        private int mBufferKnownEndPos = -1;
        private long mFileKnownStartPos = -1;
    }
}
