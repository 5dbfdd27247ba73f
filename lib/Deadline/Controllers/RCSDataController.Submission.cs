namespace Deadline.Controllers
{
    public partial class RCSDataController
    {
        /// <summary>
        /// Each read makes a new controller, so callers that need one instance should keep it.
        /// </summary>
        public Submission.JobSubmissionController JobSubmissionController => new Submission.JobSubmissionController( this );
    }
}
