namespace Deadline.Configuration
{
    public static class AutoConfiguration
    {
        /// <summary>
        /// Applies the repository that an auto-configuration source on the network gives. No such source runs
        /// here (the Pulse that would serve it is not part of the build yet), so the client settings file stays
        /// as it is.
        /// </summary>
        public static void AutoConfigRepository()
        {
        }
    }
}
