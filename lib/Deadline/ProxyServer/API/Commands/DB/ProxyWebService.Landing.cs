using Deadline.Configuration;
using Deadline.LegacySerializationModels;
using FranticX;

namespace Deadline.ProxyServer.API.Commands.DB
{
    public partial class ProxyWebService
    {
        /// <summary>
        /// This server's info (GET /).
        /// </summary>
        public object GetProxyServiceInfo()
        {
            return new ProxyServiceInfo
            {
                Name = "Deadline Remote Connection Server",
                Version = DeadlineConfig.VersionText,
                MachineName = Environment2.CleanMachineName,
                Repository = DataController?.RepositoryStorage.Root,
                RcsApiMin = VersionApi.ServerRcsApiMin,
                RcsApiMax = VersionApi.ServerRcsApiMax,
            };
        }
    }
}
