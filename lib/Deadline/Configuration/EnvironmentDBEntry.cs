namespace Deadline.Configuration
{
    /// <summary>
    /// The repository's environment variables, as the blob that its clients save and read.
    /// </summary>
    public class EnvironmentDBEntry
    {
        public byte[] Data { get; set; } = new byte[0];
    }

    /// <summary>
    /// The oldest client version that the repository accepts.
    /// </summary>
    public class DeadlineMinimumVersion
    {
        public string Version { get; set; } = "";
    }
}
