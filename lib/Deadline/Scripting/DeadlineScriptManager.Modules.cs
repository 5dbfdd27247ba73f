using Python.Runtime;

namespace Deadline.Scripting
{
    public partial class DeadlineScriptManager
    {
        public bool IsKeyDefined( PyObject module, string key )
        {
            using( Py.GIL() )
            {
                return module.HasAttr( key );
            }
        }

        /// <summary>
        /// Calls a function of the module with Python arguments; the result stays a Python object.
        /// </summary>
        public PyObject CallFunction( PyObject module, string functionName, params PyObject[] args )
        {
            using( Py.GIL() )
            {
                return module.InvokeMethod( functionName, args );
            }
        }
    }
}
