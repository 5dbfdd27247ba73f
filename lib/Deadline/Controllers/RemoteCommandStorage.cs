using System;
using System.Linq;

using Deadline.ProxyServer.API.ServiceModels.RemoteCommandModels;
using Deadline.StorageDB.MongoDB;
using MongoServer;

namespace Deadline.Controllers
{
    /// <summary>
    /// The commands queued for workers, until the worker takes them or they expire.
    /// </summary>
    public class RemoteCommandStorage
    {
        /// <summary>
        /// How long a command submitted without an expiry time waits.
        /// </summary>
        public static readonly TimeSpan DefaultLifetime = TimeSpan.FromMinutes( 10 );

        private static readonly object s_lock = new object();

        private readonly MongoGenericStorage<RemoteCommandModel> m_commands;

        public RemoteCommandStorage( MongoDatabase database )
        {
            m_commands = new MongoGenericStorage<RemoteCommandModel>( database, "RemoteCommands" );
        }

        public void SubmitRemoteCommand( RemoteCommandModel command )
        {
            command.ID = Guid.NewGuid().ToString( "N" );
            command.SubmitTime = DateTime.Now;
            command.ExpireTime = command.ExpireTime == DateTime.MinValue ? command.SubmitTime + DefaultLifetime : command.ExpireTime;
            m_commands.Save( command.ID, command );
        }

        /// <summary>
        /// Takes the worker's oldest command that has not expired out of the queue; null when there is none.
        /// </summary>
        public RemoteCommandModel TakeRemoteCommand( string slaveName )
        {
            lock( s_lock )
            {
                RemoteCommandModel command = m_commands.GetAll()
                    .Where( c => string.Equals( c.SlaveName, slaveName, StringComparison.OrdinalIgnoreCase ) && c.ExpireTime > DateTime.Now )
                    .OrderBy( c => c.SubmitTime ).FirstOrDefault();
                if( command != null )
                {
                    m_commands.Delete( command.ID );
                }
                return command;
            }
        }

        /// <summary>
        /// Deletes the commands that expired.
        /// </summary>
        public void PurgeExpiredRemoteCommands()
        {
            foreach( RemoteCommandModel command in m_commands.GetAll().Where( c => c.ExpireTime <= DateTime.Now ) )
            {
                m_commands.Delete( command.ID );
            }
        }
    }
}
