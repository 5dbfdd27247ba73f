namespace Deadline.Applications
{
    /// <summary>
    /// A running program of the suite; the constants name its kinds.
    /// </summary>
    public class DeadlineApplication
    {
        /// <summary>
        /// The names of the program kinds, passed as applicationType.
        /// </summary>
        public const string DeadlineCommand = "DeadlineCommand";
        public const string CommandBG = "DeadlineCommandBG";
        public const string Worker = "Worker";
        public const string Pulse = "Pulse";
        public const string Balancer = "Balancer";
        public const string Monitor = "Monitor";
        public const string Sandbox = "Sandbox";
        public const string WebService = "WebService";
        public const string DeadlineLauncher = "DeadlineLauncher";

        public DeadlineApplication( string applicationType )
        {
            ApplicationType = applicationType;
        }

        public string ApplicationType { get; }

        public string AboutText { get; set; }

        /// <summary>
        /// Does nothing here, so it can be called on any program kind.
        /// </summary>
        public virtual void Disconnect()
        {
        }
    }
}
