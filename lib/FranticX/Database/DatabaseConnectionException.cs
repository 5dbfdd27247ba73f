using System;

namespace FranticX.Database
{
    /// <summary>
    /// The database could not be reached.
    /// </summary>
    public class DatabaseConnectionException : Exception
    {
        public DatabaseConnectionException( string message ) : base( message )
        {
        }
    }
}
