namespace Deadline.Configuration
{
    public partial class DeadlineNetworkSettings
    {
        /// <summary>
        /// Minutes after its holder's last heartbeat that a housekeeping lock can be taken by another machine.
        /// </summary>
        public int HousekeepingLockTimeout { get; set; } = 10;
    }
}
