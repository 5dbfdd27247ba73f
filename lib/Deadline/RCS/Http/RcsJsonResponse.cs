using System.Collections.Generic;

namespace Deadline.RCS.Http
{
    /// <summary>
    /// A reply that is a plain JSON object of named values.
    /// </summary>
    public class RcsJsonResponse : Dictionary<string, object>
    {
    }
}
