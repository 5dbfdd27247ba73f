namespace Deadline.RemoteConnectionServer.SerializationModel.Version
{
    public class VersionResponse
    {
        public bool SecretsManagementEnabled { get; set; }

        public string RCSVersionString { get; set; }

        public int[] RCSVersion { get; set; }
    }
}
