using System;
using System.Reflection;

namespace Deadline
{
    public static class TypeExtensions
    {
        /// <summary>
        /// Whether the type or one of its base types carries the attribute.
        /// </summary>
        public static bool HasAttribute<T>( this Type type ) where T : Attribute
        {
            return type.GetCustomAttribute<T>( true ) != null;
        }
    }
}
