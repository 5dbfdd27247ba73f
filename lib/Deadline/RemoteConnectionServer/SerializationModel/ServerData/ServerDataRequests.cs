using System;
using System.Collections.Generic;
using System.Linq;

using Deadline.RemoteConnectionServer.SerializationModel.Common;

namespace Deadline.RemoteConnectionServer.SerializationModel.ServerData
{
    public class ServerDataDto
    {
        public string ServerDataId { get; set; }

        public string Data { get; set; }

        public DateTime LastWriteTime { get; set; }
    }

    /// <summary>
    /// The records with the ids; every record without ids.
    /// </summary>
    public class DescribeServerDataRequest : IValidatable
    {
        public string[] ServerDataIds { get; set; }

        public void Validate( ref List<string> validationResults )
        {
        }
    }

    public class DescribeServerDataResponse
    {
        public ServerDataDto[] ServerData { get; set; }
    }

    public class PutServerDataRequest : IValidatable
    {
        public IEnumerable<ServerDataDto> ServerData { get; set; }

        public void Validate( ref List<string> validationResults )
        {
            // A null record or one without an id rejects the whole request. An empty sequence
            // passes.
            if( ServerData == null || ServerData.Any( d => string.IsNullOrEmpty( d?.ServerDataId ) ) )
            {
                validationResults.Add( "ServerData must list records, each with a ServerDataId." );
            }
        }
    }

    public class PutServerDataResponse
    {
        /// <summary>
        /// The ids of the records put.
        /// </summary>
        public string[] PutResults { get; set; }
    }

    public class DeleteServerDataRequest : IValidatable
    {
        public string[] ServerDataIds { get; set; }

        public void Validate( ref List<string> validationResults )
        {
            // An empty array is rejected here, while Describe takes no ids as every record, so a
            // delete can never mean every record.
            if( ServerDataIds == null || ServerDataIds.Length == 0 )
            {
                validationResults.Add( "ServerDataIds must name the records to delete." );
            }
        }
    }

    public class DeleteServerDataResponse
    {
        public int DeletedCount { get; set; }
    }
}
