/*
 * Formats log messages and sends them either to a Logger registered for the calling thread's
 * SynchronizationContext or, when none is registered, to one snapshot file per process, written
 * under a lock. Each thread tracks whether its last message ended with a newline, so a line built
 * from several Snap calls gets its prefix only once. A per-thread stack of Enable scopes can
 * switch output off before any formatting happens. The snapshot path is fixed on the first file
 * write, which also creates or truncates the file; later writes append.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

namespace LogLib
{
  public static class Snapper
  {
    private static readonly string SNAP_DIR = Path.IsPathRooted( @"c:\tmp" ) ? @"c:\tmp" : Path.GetTempPath();
    private static readonly object m_snapLock = new object();
    private static string m_snapFile;
    /// <summary>
    /// Keyed by SynchronizationContext.Current at registration; SetLogger on a thread with no
    /// current context passes a null key, which the dictionary rejects with ArgumentNullException.
    /// It is concurrent, as Snap reads it without the lock.
    /// </summary>
    private static readonly IDictionary<SynchronizationContext, Logger> m_loggers = new ConcurrentDictionary<SynchronizationContext, Logger>();

    /// <summary>
    /// Per thread: true when the last piece written on this thread ended in "\n", so the next piece
    /// starts a new line and gets a prefix; null before the first call, then treated as true.
    /// </summary>
    [ThreadStatic]
    private static bool? m_outputEndOfLine;

    /// <summary>
    /// Per-thread buffer for the logger path; it collects pieces until one ends with "\n", then
    /// passes the whole line to the logger in one call.
    /// </summary>
    [ThreadStatic]
    private static StringBuilder m_builder;

    /// <summary>
    /// Read only while the snapshot file name is first built, so it must be set before the first
    /// file write to appear in the name.
    /// </summary>
    public static string Prefix { private get; set; }

    private static bool snapDirectoryChecked = false;

    public static void SetLogger( Logger logger )
    {
      lock ( m_snapLock )
      {
        // A later call from the same context replaces the earlier logger.
        m_loggers[SynchronizationContext.Current] = logger;
      }
    }

    public static void Snap( LoggingLevel loggingLevel, string format, params object[] parms )
    {
      Snap( Thread.CurrentThread.ManagedThreadId, loggingLevel, format, parms );
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Snap( int threadId, LoggingLevel loggingLevel, string format, params object[] parms )
    {
      // A disabled scope returns before formatting and leaves this thread's line-end state
      // unchanged.
      if ( !isEnabled() )
      {
        return;
      }

      if ( !snapDirectoryChecked && !Directory.Exists( SNAP_DIR ) )
      {
        Directory.CreateDirectory( SNAP_DIR );
        snapDirectoryChecked = true;
      }

      string text = string.Format( format, parms );

      if ( !m_outputEndOfLine.HasValue )
      {
        m_outputEndOfLine = true;
      }

      Logger snapLogger;

      // Example on thread 7: Snap(Info, "a") then Snap(Info, "b\n") hands the logger "\t[7]\tab"
      // once; no timestamp is added, and the level is passed separately.
      if ( SynchronizationContext.Current != null && m_loggers.TryGetValue( SynchronizationContext.Current, out snapLogger ) )
      {
        if ( m_builder == null )
        {
          m_builder = new StringBuilder();
        }

        if ( m_outputEndOfLine.Value )
        {
          // Add prefix
          text = "\t[" + threadId + "]\t" + text;
          m_builder.Clear();
        }
        m_builder.Append( text );

        if ( text.EndsWith( "\n" ) )
        {
          // TrimEnd strips every trailing '\n', so "x\n\n" arrives as "x".
          string message = m_builder.ToString().TrimEnd( '\n' );
          snapLogger( loggingLevel, message );
        }
      }
      else
      {
        // The lock serialises file writes within the process and guards the one-time choice of
        // m_snapFile.
        lock ( m_snapLock )
        {
          string now = DateTime.Now.ToString( "yyMMdd-HHmmss.fff" );
          var fileMode = FileMode.Append;

          if ( m_snapFile == null )
          {
            var prefix = string.IsNullOrWhiteSpace( Prefix ) ? "" : "-" + Prefix;

            // Name is "snap-", the first-write time to the second, the optional "-Prefix", the
            // process name and the process id, so each process run gets its own file.
            m_snapFile = "snap-" + DateTime.Now.ToString( "yyMMdd-HHmmss" ) + prefix + "-" + Process.GetCurrentProcess().ProcessName + "-" + Process.GetCurrentProcess().Id + ".txt";
            m_snapFile = Path.Combine( SNAP_DIR, m_snapFile );

            Assembly appAssembly = Assembly.GetEntryAssembly();

            if ( appAssembly != null )
            {
              var location = appAssembly.Location;
              var directory = Path.GetDirectoryName( location );
              if ( directory == null )
              {
                directory = Path.GetPathRoot( location );
              }

              m_snapFile = Path.Combine( directory, m_snapFile );
            }

            // Only the call that builds the name creates or truncates the file; every later call
            // in the process appends.
            fileMode = FileMode.Create;
          }

          // allow multiple processes to share the same file
          using ( var fileStream = File.Open( m_snapFile, fileMode, FileAccess.Write, FileShare.Read ) )
          {
            using ( var writer = new StreamWriter( fileStream ) )
            {
              // Example: thread 7, level Warning, process tagged MB gives a line starting "<stamp>
              // [ 7] Warning MB ", with the id padded to two characters.
              if ( m_outputEndOfLine.Value )
              {
                // Add prefix
                text = now + " [" + threadId.ToString().PadLeft( 2 ) + "] " + loggingLevel.ToString() + " " + getPrefix() + " " + text;
              }

              // Get rid of extra line feeds
              if ( text.EndsWith( "\n" ) )
              {
                text = text.Substring( 0, text.Length - 1 ) + "\n";
              }

              writer.Write( text );
            }

            fileStream.Close();
          }
        }
      }
      // Set on both paths so the next call on this thread knows whether to begin a new prefixed
      // line.
      m_outputEndOfLine = text.EndsWith("\n");
    }

    [ThreadStatic]
    private static Stack<bool> m_enablings;

    private static Stack<bool> Enablings
    {
      get
      {
        return m_enablings ?? (m_enablings = new Stack<bool>());
      }
    }

    /// <summary>
    /// Each scope must be disposed on the thread that opened it, because the stack is per thread;
    /// disposing pops whatever value is on top.
    /// </summary>
    public static IDisposable Enable( bool enable )
    {
      Enablings.Push( enable );
      return new DisposableAction( delegate { Enablings.Pop(); } );
    }

    private static bool isEnabled()
    {
      // The innermost scope still open decides: after Enable(true) and a nested Enable(false),
      // output is off until the nested scope is disposed.
      return Enablings.Count == 0 || Enablings.Peek();
    }

    public enum LoggingLevel
    {
      None,
      Debug,
      Info,
      Warning,
      Error
    }

    public delegate void Logger( LoggingLevel level, string message );

    /// <summary>
    /// Takes the method two frames up, or three if that method is named Snap, and returns the last
    /// segment of its type name plus the method name.
    /// </summary>
    private static string getCallerClassName()
    {
      var stackFrame = new StackFrame( 2 );
      var method = stackFrame.GetMethod();
      if ( method.Name == "Snap" )
      {
        stackFrame = new StackFrame( 3 );
        method = stackFrame.GetMethod();
      }
      var parts = method.DeclaringType.ToString().Split( '.' );
      return parts.Last() + "." + method.Name;
    }

    /// <summary>
    /// Substrings are checked in this order and the first match wins; a process name with none of
    /// them is returned whole.
    /// </summary>
    private static string getPrefix()
    {
      var name = Process.GetCurrentProcess().ProcessName;

      if ( name.Contains( "RtuSimulator" ) )
      {
        return "RS";
      }

      if ( name.Contains( "MessageBus" ) )
      {
        return "MB";
      }

      if ( name.Contains( "ProtocolWindowsService" ) )
      {
        return "PS";
      }

      if ( name.Contains( "ApplicationServer" ) )
      {
        return "AS";
      }

      if ( name.Contains( "SiteManager" ) )
      {
        return "SM";
      }

      return name;
    }
  }
}
