using Deadline.Configuration;

namespace Deadline.Controllers
{
    /// <summary>
    /// The remote connection server's connection to the repository.
    /// </summary>
    public partial class RCSDataController : DataController
    {
        public RCSDataController( RepositoryConnectionSettings settings ) : base( settings )
        {
            AutoscalingController = new AutoscalingController( this );
        }

        public AutoscalingController AutoscalingController { get; }
    }
}
