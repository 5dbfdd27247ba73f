using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Deadline.StorageDB.MongoDB
{
    /// <summary>
    /// A document whose values only its clients read: the repository keeps whatever values they save, beside the
    /// properties that it uses itself, and gives them back as saved.
    /// </summary>
    public class OpaqueDocument
    {
        [JsonExtensionData]
        public Dictionary<string, JToken> Values { get; set; } = new Dictionary<string, JToken>();
    }
}
