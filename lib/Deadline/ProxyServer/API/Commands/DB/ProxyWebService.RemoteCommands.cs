using Deadline.ProxyServer.API.ServiceModels.RemoteCommandModels;

namespace Deadline.ProxyServer.API.Commands.DB
{
    /// <summary>
    /// /db/command: the commands queued for workers, in the RemoteCommandStorage.
    /// </summary>
    public partial class ProxyWebService
    {
        public bool PurgeExpiredRemoteCommands()
        {
            DataController.RemoteCommandStorage.PurgeExpiredRemoteCommands();
            return true;
        }

        public bool SubmitRemoteCommand( RemoteCommandModel data )
        {
            DataController.RemoteCommandStorage.SubmitRemoteCommand( data );
            return true;
        }

        /// <summary>
        /// Takes the oldest command queued for the worker that data names; null when none waits.
        /// </summary>
        public string GetRemoteCommand( RemoteCommandModel data )
        {
            return DataController.RemoteCommandStorage.TakeRemoteCommand( data.SlaveName )?.Command;
        }
    }
}
