namespace Deadline.Configuration
{
    /// <summary>
    /// How the client reaches the repository: a folder that it opens directly, or a Remote Connection Server.
    /// </summary>
    public enum ConnectionType
    {
        Direct,
        MappedDrive = Direct,
        RemoteConnectionServer,
        Proxy = RemoteConnectionServer,
        Any
    }

    public class RepositoryConnectionSettings
    {
        public RepositoryConnectionSettings( ConnectionType connectionType, string target )
        {
            ConnectionType = connectionType;
            Target = target;
        }

        public ConnectionType ConnectionType { get; }

        /// <summary>
        /// The repository folder, or the server's address.
        /// </summary>
        public string Target { get; }
    }
}
