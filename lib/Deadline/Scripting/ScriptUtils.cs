using System.Collections;
using System.Linq;

using Python.Runtime;

namespace Deadline.Scripting
{
    public static class ScriptUtils
    {
        /// <summary>
        /// The items of a script's result (a Python sequence, or a .NET one) as strings; a single value gives one.
        /// </summary>
        public static string[] GetStringArray( object value )
        {
            if( value is PyObject python && !PyString.IsStringType( python ) && python.IsIterable() )
            {
                using( Py.GIL() )
                {
                    return new PyIterable( python ).Select( item => item.ToString() ).ToArray();
                }
            }
            if( value is IEnumerable items && !( value is string ) )
            {
                return items.Cast<object>().Select( item => item?.ToString() ).ToArray();
            }
            return new[] { value?.ToString() };
        }
    }
}
