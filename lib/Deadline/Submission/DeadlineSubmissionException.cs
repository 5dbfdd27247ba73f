using System;

namespace Deadline.Submission
{
    /// <summary>
    /// A submission's input is not valid.
    /// </summary>
    public class DeadlineSubmissionException : Exception
    {
        public DeadlineSubmissionException( string message ) : base( message )
        {
        }
    }
}
