namespace FranticX.Management
{
    public static partial class ComputerSystem
    {
        /// <summary>
        /// Whether WMI queries may run on background threads; no query here goes through WMI (Windows only), so it
        /// only keeps the choice.
        /// </summary>
        public static bool WMIBackgroundEnabled { get; set; }
    }
}
