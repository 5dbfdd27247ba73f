using System;
using System.Collections.Generic;

using Deadline.Applications;
using Deadline.Controllers;
using Deadline.ProxyServer.API.ServiceModels;

namespace Deadline.ProxyServer.API.Commands.DB
{
    /// <summary>
    /// The legacy API's operations (the RCS's /db and /fs routes), each on the storages of the process's
    /// data controller. One instance serves every request, so it keeps no state of its own. Its methods
    /// stand in partial files by area.
    /// </summary>
    public partial class ProxyWebService
    {
        public ProxyWebService()
        {
        }

        private static DataController DataController => DeadlineApplicationManager.GetDataController( true, null );

        private static DataBatch<T> Batch<T>( IEnumerable<T> items, string transactionID )
        {
            return new DataBatch<T>( items, transactionID );
        }

        /// <summary>
        /// Does the action for each of the items (none when null); true.
        /// </summary>
        private static bool ForEach<T>( IEnumerable<T> items, Action<T> action )
        {
            foreach( T item in items ?? new T[0] )
            {
                action( item );
            }
            return true;
        }
    }
}
