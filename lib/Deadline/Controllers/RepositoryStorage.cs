using System.IO;

namespace Deadline.Controllers
{
    /// <summary>
    /// The repository's folder and the files kept in it.
    /// </summary>
    public class RepositoryStorage
    {
        public RepositoryStorage( string root )
        {
            Root = root;
        }

        public string Root { get; }

        /// <summary>
        /// The folder that holds a job's auxiliary files.
        /// </summary>
        public string GetJobAuxiliaryFolder( string jobId )
        {
            return Path.Combine( Root, "jobs", jobId );
        }
    }
}
