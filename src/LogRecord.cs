/*
 * Holds the fields of one parsed log line: date, thread, level, class and message. The message is
 * stored as ASCII bytes and decoded again on each read. ToString writes the fields separated by
 * tabs, with the thread in brackets.
 */
using System.Text;

namespace LogLib
{
    public class LogRecord
    {
        public LogDate LogDate;
        public string Thread;
        public string Level;
        public string Class;
        /// <summary>
        /// Stores one byte per character, where a string uses two.
        /// </summary>
        private byte[] mMessage;
        private int mMessageLength;

        public LogRecord()
        {
            LogDate = null;
            Thread = "";
            Level = "";
            Class = "";
            Message = "";
        }

        public string Message
        {
            get
            {
                return mMessage == null
                           ? ""
                           : Encoding.ASCII.GetString(mMessage, 0, mMessageLength);
            }
            set
            {
                if (value == null)
                {
                    mMessage = null;
                    return;
                }
                // Encoding.ASCII turns any non-ASCII character into '?', so such characters do not
                // survive a round trip.
                mMessage = Encoding.ASCII.GetBytes(value);
                mMessageLength = value.Length;
            }
        }

        public override string ToString()
        {
            var builder = new StringBuilder();
            if (LogDate != null)
            {
                builder.Append(LogDate);
            }
            // A tab follows every field even when the field is empty, so an empty record prints as
            // four tabs.
            builder.Append("\t");
            if (!string.IsNullOrWhiteSpace(Thread))
            {
                builder.Append("[");
                builder.Append(Thread);
                builder.Append("]");
            }
            builder.Append("\t");
            if (!string.IsNullOrWhiteSpace(Level))
            {
                builder.Append(Level);
            }
            builder.Append("\t");
            if (!string.IsNullOrWhiteSpace(Class))
            {
                builder.Append(Class);
            }
            builder.Append("\t");
            if (!string.IsNullOrWhiteSpace(Message))
            {
                builder.Append(Message);
            }
            return builder.ToString();
        }
    }
}
