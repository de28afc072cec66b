/*
 * Argument guards that throw ArgumentException with the caller's message on a null value, an empty
 * string, an empty collection, or a value of the wrong type.
 */
using System;
using System.Collections;

namespace MinoTia.Utilities
{
    /// <summary>Argument guards, each named after the condition that fails.</summary>
    public class Guard
    {
        public static void IsNullOrEmpty(object value, string message)
        {
            // Only null fails here; a string whose static type is object reaches this overload, so
            // an empty one passes.
            if (value == null)
                throw new ArgumentException(message);
        }

        public static void IsNullOrEmpty(string value, string message)
        {
            if (String.IsNullOrEmpty(value))
                throw new ArgumentException(message);
        }

        public static void IsNullOrEmpty(ICollection value, string message)
        {
            if (value == null || value.Count == 0)
                throw new ArgumentException(message);
        }

        public static void IsNotType(object value, Type type)
        {
            // IsInstanceOfType is false for null, so a null value throws as well.
            if (!type.IsInstanceOfType(value))
                throw new ArgumentException("Value is not of type " + type.Name);
        }
    }
}
