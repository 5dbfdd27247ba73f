using System;
using System.Linq;
using System.Reflection;

namespace FranticX.Reflection
{
    public static class AppDomain2
    {
        /// <summary>
        /// The classes of the process's loaded assemblies that implement the interface (abstract ones only when asked).
        /// </summary>
        public static Type[] GetClassesSupportingInterface( Type interfaceType, bool includeAbstract )
        {
            return AppDomain.CurrentDomain.GetAssemblies().SelectMany( LoadableTypes )
                .Where( t => t.IsClass && ( includeAbstract || !t.IsAbstract ) && interfaceType.IsAssignableFrom( t ) ).ToArray();
        }

        private static Type[] LoadableTypes( Assembly assembly )
        {
            try
            {
                return assembly.GetTypes();
            }
            catch( ReflectionTypeLoadException e )
            {
                return e.Types.Where( t => t != null ).ToArray();
            }
        }
    }
}
