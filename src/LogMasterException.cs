/*
 * Exception the library throws carrying a message, such as a file without dates.
 */
using System;

namespace LogLib
{
    public class LogMasterException : Exception
    {
        public LogMasterException(string message) : base(message)
        {
        }
    }
}
