namespace Deadline.Configuration
{
    /// <summary>
    /// The repository's network settings.
    /// </summary>
    public partial class DeadlineNetworkSettings
    {
        /// <summary>
        /// Days that a worker's logs are kept.
        /// </summary>
        public int SlaveLogHistoryLength { get; set; } = 7;

        /// <summary>
        /// Days that files in the client's temp folder are kept.
        /// </summary>
        public int TempFolderHistoryLength { get; set; } = 7;
    }
}
