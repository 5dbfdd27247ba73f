using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Deadline.Controllers;
using Python.Runtime;

namespace Deadline.Scripting
{
    /// <summary>
    /// Runs the repository's and the client's Python files in the process's Python runtime (DeadlinePythonRuntime),
    /// taking the GIL for each call.
    /// </summary>
    public partial class DeadlineScriptManager
    {
        private static DeadlineScriptManager m_instance;

        private readonly Dictionary<string, PyObject> m_modules = new Dictionary<string, PyObject>();

        public static DeadlineScriptManager GetInstance( DataController dataController = null, bool unused1 = true, bool unused2 = false )
        {
            if( m_instance == null )
            {
                m_instance = new DeadlineScriptManager();
            }
            if( dataController != null )
            {
                m_instance.DataController = dataController;
            }
            return m_instance;
        }

        public DataController DataController { get; set; }

        /// <summary>
        /// Lets modules in the folder be imported.
        /// </summary>
        public void AddSearchPath( string folder )
        {
            using( Py.GIL() )
            {
                dynamic sys = Py.Import( "sys" );
                if( !(bool)sys.path.__contains__( folder ) )
                {
                    sys.path.insert( 0, folder );
                }
            }
        }

        /// <summary>
        /// Imports the module (again, when reload), so that its functions can be called.
        /// </summary>
        public void ImportModule( string moduleName, bool reload )
        {
            using( Py.GIL() )
            {
                PyObject module = Py.Import( moduleName );
                m_modules[moduleName] = reload ? Py.Import( "importlib" ).InvokeMethod( "reload", module ) : module;
            }
        }

        public bool IsModuleImported( string moduleName )
        {
            return m_modules.ContainsKey( moduleName );
        }

        /// <summary>
        /// Calls a function of an imported module. Dictionaries are passed as Python dicts; the result comes back
        /// as plain values (numbers, strings, lists and tuples as object arrays, None as null).
        /// </summary>
        public object CallFunction( string moduleName, string functionName, params object[] args )
        {
            using( Py.GIL() )
            {
                PyObject[] pythonArgs = args.Select( ToPython ).ToArray();
                return ToManaged( m_modules[moduleName].InvokeMethod( functionName, pythonArgs ) );
            }
        }

        /// <summary>
        /// Runs a Python file as a module of that name; returns the module when the file has run.
        /// </summary>
        public PyModule CreateModuleFromFile( string fileName, string moduleName = "__main__" )
        {
            using( Py.GIL() )
            {
                PyModule module = Py.CreateScope( moduleName );
                module.Set( "__file__", fileName );
                module.Exec( File.ReadAllText( fileName ) );
                m_modules[moduleName] = module;
                return module;
            }
        }

        /// <summary>
        /// Lets go of the imported modules; the Python runtime itself stays up until the process ends.
        /// </summary>
        public void Shutdown()
        {
            using( Py.GIL() )
            {
                foreach( PyObject module in m_modules.Values )
                {
                    module.Dispose();
                }
            }
            m_modules.Clear();
        }

        private static PyObject ToPython( object value )
        {
            if( value is IDictionary dictionary )
            {
                PyDict dict = new PyDict();
                foreach( DictionaryEntry entry in dictionary )
                {
                    dict[ToPython( entry.Key )] = ToPython( entry.Value );
                }
                return dict;
            }
            return value.ToPython();
        }

        private static object ToManaged( PyObject value )
        {
            if( value.IsNone() )
            {
                return null;
            }
            if( PyTuple.IsTupleType( value ) || PyList.IsListType( value ) )
            {
                return Enumerable.Range( 0, (int)value.Length() ).Select( i => ToManaged( value[i] ) ).ToArray();
            }
            return value.AsManagedObject( typeof( object ) );
        }
    }
}
