namespace Deadline.StorageDB.RepositoryConnect
{
    /// <summary>
    /// The defaults for the process's repository connections.
    /// </summary>
    public class RepositoryStorageBase
    {
        public static bool DefaultLeanConnection { get; set; }

        public static int DefaultConnectionLimit { get; set; } = 10;
    }
}
