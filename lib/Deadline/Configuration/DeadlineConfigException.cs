using System;

namespace Deadline.Configuration
{
    /// <summary>
    /// Carries only a message; this type has no constructor that takes an inner exception.
    /// </summary>
    public class DeadlineConfigException : Exception
    {
        public DeadlineConfigException( string message ) : base( message )
        {
        }
    }
}
