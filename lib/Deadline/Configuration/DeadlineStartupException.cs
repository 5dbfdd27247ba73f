using System;

namespace Deadline.Configuration
{
    /// <summary>
    /// The program could not take its startup lock.
    /// </summary>
    public class DeadlineStartupException : Exception
    {
        public DeadlineStartupException( string message ) : base( message )
        {
        }
    }
}
