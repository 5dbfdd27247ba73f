namespace Deadline.Applications
{
    /// <summary>
    /// The process-wide base application instance.
    /// </summary>
    public class DeadlineApplicationManager : DeadlineApplication
    {
        private static DeadlineApplicationManager m_baseInstance;

        public DeadlineApplicationManager( string applicationType ) : base( applicationType )
        {
            m_baseInstance = this;
        }

        public static DeadlineApplicationManager CreateBaseInstance( string applicationType )
        {
            return new DeadlineApplicationManager( applicationType );
        }

        public static DeadlineApplicationManager GetBaseInstance()
        {
            return m_baseInstance;
        }
    }
}
