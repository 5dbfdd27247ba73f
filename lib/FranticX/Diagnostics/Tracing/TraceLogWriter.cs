using System;
using System.Diagnostics;
using System.IO;

namespace FranticX.Diagnostics.Tracing
{
    /// <summary>
    /// A program's log file in the given folder, named after the program, the day and (when unique) the process.
    /// </summary>
    public class TraceLogWriter : IDisposable
    {
        private readonly StreamWriter m_writer;
        private readonly bool m_timestampLines;

        public TraceLogWriter( string directory, string baseName, bool timestampLines, bool append = false, bool autoFlush = true, bool uniquePerProcess = true, bool writeHeader = true, params string[] headerLines )
        {
            Directory.CreateDirectory( directory );
            // The day is the local date at construction. A writer kept open past midnight keeps
            // writing to the same file.
            string fileName = baseName + "-" + DateTime.Now.ToString( "yyyy-MM-dd" );
            if( uniquePerProcess )
            {
                // The process ID keeps concurrent runs of the same program from sharing a file:
                // baseName-yyyy-MM-dd-pid.log.
                fileName += "-" + Process.GetCurrentProcess().Id;
            }
            // Without append, an existing file of that name is truncated. FileShare.ReadWrite lets
            // other processes read the log while it is open.
            FileStream stream = new FileStream( Path.Combine( directory, fileName + ".log" ), append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.ReadWrite );
            m_writer = new StreamWriter( stream ) { AutoFlush = autoFlush };
            m_timestampLines = timestampLines;
            FileName = stream.Name;
            if( writeHeader )
            {
                // Header lines are written without timestamps.
                foreach( string line in headerLines )
                {
                    m_writer.WriteLine( line );
                }
            }
        }

        public string FileName { get; }

        public void WriteLine( string message )
        {
            m_writer.WriteLine( m_timestampLines ? DateTime.Now.ToString( "yyyy-MM-dd HH:mm:ss" ) + ":  " + message : message );
        }

        public void Flush()
        {
            m_writer.Flush();
        }

        public void Dispose()
        {
            m_writer.Dispose();
        }
    }
}
