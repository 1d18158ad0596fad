/*
 * Sends formatted messages to the Trace listeners, but only once Init has opened TraceFile.txt in
 * the working directory and attached a listener to it; before that, or if opening failed, Write
 * does nothing.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace LogLib
{
  public static class Tracer
  {
    public static void Write( string format, params object[] parms )
    {
      if ( mTraceFile != null )
      {
        var message = string.Format( format, parms );
        Trace.WriteLine( message );
        Trace.Flush();
      }
    }

    private static Stream mTraceFile;
    private static TextWriterTraceListener mTraceListener;

    public static void Init()
    {
      // Once a file is open, later calls return here, so a second listener is not added.
      if ( mTraceFile != null )
      {
        return;
      }

      // allow multiple processes to share the same file
      try
      {
        mTraceFile = new FileStream( "TraceFile.txt", FileMode.Create, FileAccess.Write, FileShare.Read);
      }
      catch ( Exception )
      {
      }

      if ( mTraceFile != null )
      {
        mTraceListener = new TextWriterTraceListener( mTraceFile );
        Trace.Listeners.Add( mTraceListener );
      }
    }
  }
}
