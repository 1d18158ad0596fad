/*
 * Exercises the merged and rolling log stream types against small temporary files: each test
 * builds inputs, runs searches, record production, seeks or reads, then deletes its files. No
 * result is compared with an expected value, so a test passes by finishing without an exception.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace LogLib
{
  public static class Tests
  {
    public static void TestMergedRecordData()
    {
      var mrdList = new CompactList<MergedRecordData>( 100 );
      // The entries' third fields rise 0, 10, 15, 22 and their second fields 0, 0, 10, 17.
      mrdList.Add( new MergedRecordData( 0, 0, 0 ) );
      mrdList.Add( new MergedRecordData( 1, 0, 10 ) );
      mrdList.Add( new MergedRecordData( 0, 10, 15 ) );
      mrdList.Add( new MergedRecordData( 0, 17, 22 ) );

      // The probes hit an exact copy of the first entry, a value between entries, and values equal
      // to a later entry's field; each return value is discarded.
      mrdList.BinarySearch( new MergedRecordData( 0, 0, 0 ), new MergeRecordDataComparer() );

      mrdList.BinarySearch( new MergedRecordData( 0, 0, 1 ), new MergeRecordDataComparer() );

      mrdList.BinarySearch( new MergedRecordData( 0, 0, 10 ), new MergeRecordDataComparer() );

      mrdList.BinarySearch( new MergedRecordData( 0, 0, 17 ), new MergeRecordDataComparer() );

    }

    public static void TestProduceNextMergedRecord()
    {
      // The second line has no timestamp, unlike every other line in both files.
      var log1 = CreateLogFile( new[]
      {
        "2015-03-08 15:11:43,344 [1] INFO  Solrovia.Emcs.ProtocolService.Program Starting Solrovia.Emcs.ProtocolService.ProtocolWindowsService",
        "  [1] INFO  aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa",
        "2015-03-08 15:11:43,385 [1] DEBUG Solrovia.Server.ActiveActive.Prioritiser Component=10.185.20.148:51236 priority=2",
        "2015-03-08 15:11:50,490 [Prioritiser] ERROR Solrovia.Server.ActiveActive.Prioritiser Pinging component=10.185.20.148:51236 exception=Could not connect to net.tcp://10.185.20.148:51236/SOLROVIA/IPingComponent. The connection attempt lasted for a time span of 00:00:01.0210000. TCP error code 10061: No connection could be made because the target machine actively refused it 10.185.20.148:51236. "
      } );

      // Timestamps interleave with log1: 43,324 comes before log1's first line, and 43,446 falls
      // between log1's 43,385 and 50,490.
      var log2 = CreateLogFile( new[]
      {
        "2015-03-08 15:11:43,324 [Main Application Server] INFO  Solrovia.ApplicationServer.WindowsService.Program Entering Main",
        "2015-03-08 15:11:43,446 [Main Application Server] INFO  Solrovia.ApplicationServer.ApplicationServiceProvider ApplicationServiceProvider using MessageBus"
      } );

      using ( var mergedFileStream = new MergedFileStream( new [] { new MergeableComponent( log1, "@PS", TimeSpan.Zero), new MergeableComponent( log2, "@AS", TimeSpan.Zero)}, false ) )
      {
        // The loop ends only once every component reports a valid record.
        while ( !mergedFileStream.mComponentsData.All( cd=> cd.RecordIsValid))
        {
          mergedFileStream.ProduceNextMergedRecord();
        }
      }

      // Runs after the using block has disposed the merged stream.
      File.Delete( log1 );
      File.Delete( log2 );
    }

    public static void TestRead()
    {
      var log1 = CreateLogFile( new[]
      {
        "2015-03-08 15:11:43,344 [1] INFO  Solrovia.Emcs.ProtocolService.Program Starting Solrovia.Emcs.ProtocolService.ProtocolWindowsService",
        "  [1] INFO  aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa",
        "2015-03-08 15:11:43,385 [1] DEBUG Solrovia.Server.ActiveActive.Prioritiser Component=10.185.20.148:51236 priority=2",
        "2015-03-08 15:11:50,490 [Prioritiser] ERROR Solrovia.Server.ActiveActive.Prioritiser Pinging component=10.185.20.148:51236 exception=Could not connect to net.tcp://10.185.20.148:51236/SOLROVIA/IPingComponent. The connection attempt lasted for a time span of 00:00:01.0210000. TCP error code 10061: No connection could be made because the target machine actively refused it 10.185.20.148:51236. "
      } );

      var log2 = CreateLogFile( new[]
      {
        "2015-03-08 15:11:43,324 [Main Application Server] INFO  Solrovia.ApplicationServer.WindowsService.Program Entering Main",
        "2015-03-08 15:11:43,446 [Main Application Server] INFO  Solrovia.ApplicationServer.ApplicationServiceProvider ApplicationServiceProvider using MessageBus"
      } );
      

      using ( var mergedFileStream = new MergedFileStream( new [] { new MergeableComponent( log1, "@PS", TimeSpan.Zero), new MergeableComponent( log2, "@AS", TimeSpan.Zero)}, false ) )
      {
        var buffer = new byte[2000];
        // Read may return fewer than 40 bytes, so only bytesRead bytes are decoded.
        var bytesRead = mergedFileStream.Read( buffer, 0, 40 );
        var text = Encoding.ASCII.GetString( buffer, 0, bytesRead );

        mergedFileStream.Position = 119;
        bytesRead = mergedFileStream.Read( buffer, 0, 200 );
        text = Encoding.ASCII.GetString( buffer, 0, bytesRead );
      }

      File.Delete( log1 );
      File.Delete( log2 );
    }

    public static void TestRollingFileStream()
    {
      // Each file holds five digit bytes and no line ending, because CreateFile uses Write and
      // StreamWriter's default UTF-8 encoding writes no byte-order mark; the three total 15 bytes.
      var file1 = CreateFile( new[] { "11111" } );
      var file2 = CreateFile( new[] { "22222" } );
      var file3 = CreateFile( new[] { "33333" } );

      var rollingFileStream = new RollingFileStream( new[] { file1, file2, file3 } );

      try
      {
        rollingFileStream.Position = 1;

        // 5 is the first offset past the first file's length, and 15 equals the combined length.
        rollingFileStream.Position = 5;
        rollingFileStream.Position = 6;
        rollingFileStream.Position = 15;

        var buffer = new byte[100];
        // Zeroing makes the bytes each read writes stand apart from untouched ones.
        FillByteArray( buffer, 0 );

        rollingFileStream.Position = 1;
        // Fills buffer[2] and buffer[3], leaving buffer[0] and buffer[1] zero.
        rollingFileStream.Read( buffer, 2, 2 );

        FillByteArray( buffer, 0 );
        rollingFileStream.Position = 4;
        // Covers offsets 4 through 10 of the 15 bytes, which crosses the 5 and 10 byte marks.
        rollingFileStream.Read( buffer, 0, 7 );

        FillByteArray( buffer, 0);
        rollingFileStream.Position = 0;
        // Six bytes from 0 end one byte past the first file's five.
        rollingFileStream.Read( buffer, 0, 6 );
      }
      finally
      {
        // In finally, so the stream is disposed and the files deleted even if a seek or read
        // throws.
        rollingFileStream.Dispose();
        File.Delete( file1);
        File.Delete( file2);
        File.Delete( file3);
      }
    }

    private static string CreateLogFile( string[] lines )
    {
      // GetTempFileName creates an empty uniquely named file, which the StreamWriter then
      // overwrites.
      var fileName = Path.GetTempFileName();

      using ( var writer = new StreamWriter( fileName ) )
      {
        foreach ( var line in lines )
        {
          // WriteLine appends Environment.NewLine after every line, including the last.
          writer.WriteLine( line );
        }
      }

      return fileName;
    }

    private static string CreateFile(string[] lines)
    {
      var fileName = Path.GetTempFileName();

      using (var writer = new StreamWriter(fileName))
      {
        foreach ( var line in lines )
        {
          // Write adds no separator, so the strings join into one run of bytes.
          writer.Write(line);
        }
      }

      return fileName;
    }

    private static void FillByteArray( byte[] array, byte value )
    {
      for (var i = 0; i < array.Length; i++)
      {
        array[i] = value;
      }
    }
  }
}
