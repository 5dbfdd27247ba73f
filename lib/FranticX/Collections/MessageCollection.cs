using System;
using System.Collections.Generic;

namespace FranticX.Collections
{
    /// <summary>
    /// The messages that a command answered with.
    /// </summary>
    public class MessageCollection : List<string>
    {
    }

    /// <summary>
    /// The errors that a command met.
    /// </summary>
    public class ExceptionCollection : List<Exception>
    {
    }
}
