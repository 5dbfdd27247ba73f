namespace Deadline.Configuration.Plugins
{
    /// <summary>
    /// The kinds of plugins that a program loads: render plugins (repository folder plugins/), or the Balancer's
    /// cloud plugins (cloud/).
    /// </summary>
    public enum VersionType
    {
        RENDER,
        BALANCER
    }

    public partial class PluginManager
    {
        public static VersionType s_versionType = VersionType.RENDER;

        public void UnloadPlugin()
        {
            DeallocateVersion( true );
        }
    }
}
