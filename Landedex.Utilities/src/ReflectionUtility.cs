namespace Landedex.Utilities
{
    using System;
    using System.Reflection;

    /// <summary>
    /// Helper methods to simplify usage of reflection.
    /// </summary>
    public static class ReflectionUtility
    {
        /// <summary>
        /// Returns a <see cref="System.Reflection.PropertyInfo"/> for an internal property.
        /// </summary>
        public static PropertyInfo GetInternalProperty(Type typeName, string propertyName)
        {
            // Only instance members are found, not static ones. This returns null when nothing
            // matches.
            return typeName.GetProperty(propertyName, BindingFlags.Instance | BindingFlags.NonPublic);
        }

        /// <summary>
        /// Returns a <see cref="System.Reflection.MethodInfo"/> for an internal method.
        /// </summary>
        public static MethodInfo GetInternalMethod(Type typeName, string methodName, Type[] types)
        {
            // Types selects the overload by exact parameter types, and null comes back when none
            // matches.
            return typeName.GetMethod(methodName, BindingFlags.Instance | BindingFlags.NonPublic, null, types, null);
        }

        /// <summary>
        /// Returns a value of a property, assuming it has the specified type.
        /// </summary>
        public static T GetValue<T>(this PropertyInfo property, object instance)
        {
            // The cast throws InvalidCastException if T does not match the stored type. For a
            // value-type T, a null value also throws.
            return (T)property.GetValue(instance, null);
        }

        /// <summary>
        /// Sets a value of a property.
        /// </summary>
        public static void SetValue(this PropertyInfo property, object instance, object value)
        {
            property.SetValue(instance, value, null);
        }
    }
}
