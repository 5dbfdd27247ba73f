using System;

using Deadline.RemoteConnectionServer.SerializationModel.ServerData;

namespace Deadline.Storage
{
    /// <summary>
    /// A record that a client keeps on the server by id: any text, and when it was last put.
    /// </summary>
    public class ServerData
    {
        public ServerData()
        {
        }

        public ServerData( ServerDataDto dto )
        {
            ID = dto.ServerDataId;
            Data = dto.Data;
        }

        public string ID { get; set; }

        public string Data { get; set; }

        public DateTime LastWriteTime { get; set; }

        public ServerDataDto ToDTO()
        {
            return new ServerDataDto { ServerDataId = ID, Data = Data, LastWriteTime = LastWriteTime };
        }
    }
}
