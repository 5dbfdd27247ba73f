namespace Deadline.LicenseForwarder
{
    /// <summary>
    /// Unknown is member 0, the value of a default or unset status.
    /// </summary>
    public enum LicenseForwarderStatus
    {
        Unknown,
        Running,
        Shutdown
    }
}
