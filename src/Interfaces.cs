/*
 * Declares contracts for a cancellable progress indicator and a readable, seekable log stream.
 */
using System;
using System.Runtime.CompilerServices;

namespace LogLib
{
  public interface IProgressMessage
  {
    void Pulse( Func<int> valueGetter );
    bool Canceled { get; }

    void Show();
    void Close();
  }

  public interface ILogStream
  {
    long Length { get; }
    int Read( byte[] buffer, int offset, int count );
    long Position { get; set; }
    void Close();

    int GetDelta( long pos );
  }
}
