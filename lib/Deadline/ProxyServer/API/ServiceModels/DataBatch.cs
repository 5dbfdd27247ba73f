using System.Collections.Generic;

namespace Deadline.ProxyServer.API.ServiceModels
{
    /// <summary>
    /// The results of one legacy call, for the caller's transaction; every result comes in the one batch.
    /// </summary>
    public class DataBatch<T>
    {
        public DataBatch()
        {
        }

        public DataBatch( IEnumerable<T> items, string transactionID )
        {
            Items = new List<T>( items );
            TransactionID = transactionID;
        }

        public List<T> Items { get; set; } = new List<T>();

        public string TransactionID { get; set; }
    }
}
