using System;
using System.Collections.Generic;
using System.Linq;

using Deadline.Controllers;
using Deadline.Jobs;
using Deadline.ProxyServer.API.ServiceModels.BalancerModels;
using Deadline.ProxyServer.API.ServiceModels.PulseModels;
using Deadline.RemoteConnectionServer.SerializationModel.Update;
using Deadline.Slaves;
using Newtonsoft.Json;

namespace Deadline.RemoteConnectionServer
{
    /// <summary>
    /// Serves /rcs/v1/update: each client session follows the storages (jobs and workers through their
    /// auto-updates, the others by what was saved or deleted since its last call) and gets, per call, what
    /// changed since its last one (everything on its first).
    /// </summary>
    public class DataControllerUpdateServer
    {
        private readonly SessionServer m_sessions;
        private readonly DataController m_dataController;

        public DataControllerUpdateServer( SessionServer sessions, TimeSpan unused, DataController dataController )
        {
            m_sessions = sessions;
            m_dataController = dataController;
        }

        public UpdateResponse HandleRequest( UpdateRequest request )
        {
            string id = request.SessionID;
            // The id is passed by ref, and the response carries whatever id the session server
            // leaves in it.
            Session session = m_sessions.GetOrCreate( ref id, () => new Session( m_dataController ) );
            m_dataController.JobStorage.FlushCache();
            m_dataController.SlaveStorage.FlushCache();
            // Locked per session, so two concurrent calls from one client cannot split or repeat
            // its changes.
            lock( session )
            {
                // Settings are compared as JSON text and sent only when the text differs from the
                // last sent. SettingsSent starts null, so the first call always sends them.
                string settings = JsonConvert.SerializeObject( m_dataController.SettingsStorage.GetRecentNetworkSettings() );
                UpdateResponse response = new UpdateResponse
                {
                    SessionID = id,
                    NetworkSettings = settings == session.SettingsSent ? null : m_dataController.SettingsStorage.GetRecentNetworkSettings(),
                };
                session.SettingsSent = settings;
                (response.Jobs, response.DeletedJobs) = session.Jobs.Take();
                (response.Slaves, response.DeletedSlaves) = session.Slaves.Take();
                // The storage is given its previous result, and its new result replaces it for the
                // next call.
                session.Pulses = m_dataController.PulseStorage.GetModified( session.Pulses );
                (response.Pulses, response.DeletedPulses) = (session.Pulses.Modified.ToArray(), session.Pulses.Deleted.ToArray());
                session.Balancers = m_dataController.BalancerStorage.GetModified( session.Balancers );
                (response.Balancers, response.DeletedBalancers) = (session.Balancers.Modified.ToArray(), session.Balancers.Deleted.ToArray());
                // The time is taken before the limit-group queries, so a group written during them
                // is sent again next time rather than missed.
                DateTime now = DateTime.Now;
                response.LimitGroups = m_dataController.LimitGroupStorage.GetLimitGroups().Where( g => g.LastWriteTime > session.LimitGroupsSince ).ToArray();
                response.DeletedLimitGroups = m_dataController.LimitGroupStorage.GetLimitGroupsDeletedSince( session.LimitGroupsSince );
                session.LimitGroupsSince = now;
                return response;
            }
        }

        private class Session : IDisposable
        {
            private readonly DataController m_dataController;

            public Session( DataController dataController )
            {
                m_dataController = dataController;
                // Subscribed when the session is created. Events can arrive on another thread,
                // which is why ChangeSet locks.
                dataController.JobStorage.AutoUpdateEvent += Jobs.Add;
                dataController.SlaveStorage.AutoUpdateEvent += Slaves.Add;
            }

            public ChangeSet<Job> Jobs { get; } = new ChangeSet<Job>( j => j.ID );

            public ChangeSet<SlaveInfo> Slaves { get; } = new ChangeSet<SlaveInfo>( s => s.Name );

            public string SettingsSent { get; set; }

            /// <summary>
            /// What the pulses' and balancers' storages last sent (null before the first call).
            /// </summary>
            public ModifiedPulseModel Pulses { get; set; }

            public ModifiedBalancersModel Balancers { get; set; }

            /// <summary>
            /// MinValue makes the first call send every limit group.
            /// </summary>
            public DateTime LimitGroupsSince { get; set; } = DateTime.MinValue;

            /// <summary>
            /// Unsubscribes from both storages. Without this, the storages keep the session
            /// reachable and keep filling its change sets.
            /// </summary>
            public void Dispose()
            {
                m_dataController.JobStorage.AutoUpdateEvent -= Jobs.Add;
                m_dataController.SlaveStorage.AutoUpdateEvent -= Slaves.Add;
            }
        }

        /// <summary>
        /// What changed of one kind since it was last taken: the latest of each new or changed document, and
        /// the deleted ids.
        /// </summary>
        private class ChangeSet<T>
        {
            private readonly Func<T, string> m_id;
            private readonly Dictionary<string, T> m_changed = new Dictionary<string, T>();
            private readonly HashSet<string> m_deleted = new HashSet<string>();

            public ChangeSet( Func<T, string> id )
            {
                m_id = id;
            }

            public void Add( T[] newOrModified, string[] deleted )
            {
                lock( this )
                {
                    foreach( T document in newOrModified )
                    {
                        // A later change for the same id replaces the earlier one and cancels a
                        // pending delete. For example, deleting A and then changing it gives ([A],
                        // []) on Take.
                        m_changed[m_id( document )] = document;
                        m_deleted.Remove( m_id( document ) );
                    }
                    foreach( string id in deleted )
                    {
                        // A delete drops any pending change for that id. For example, changing A
                        // and then deleting it gives ([], ["A"]).
                        m_changed.Remove( id );
                        m_deleted.Add( id );
                    }
                }
            }

            public (T[], string[]) Take()
            {
                lock( this )
                {
                    (T[], string[]) taken = (m_changed.Values.ToArray(), m_deleted.ToArray());
                    m_changed.Clear();
                    m_deleted.Clear();
                    return taken;
                }
            }
        }
    }
}
