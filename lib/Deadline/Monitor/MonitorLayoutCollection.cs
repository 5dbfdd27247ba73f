using Deadline.StorageDB.MongoDB;

namespace Deadline.Monitor
{
    /// <summary>
    /// The monitor layouts shared through the repository, as the monitors save them.
    /// </summary>
    public class MonitorLayoutCollection : OpaqueDocument
    {
    }
}
