namespace Deadline.Applications
{
    public partial class DeadlineApplicationManager
    {
        /// <summary>
        /// The manager of the repository's event plugins; this suite has no event plugins, so there is none.
        /// </summary>
        public object GetEventManager()
        {
            return null;
        }
    }
}
