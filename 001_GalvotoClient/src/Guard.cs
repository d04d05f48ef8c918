/*
 * Argument checks that throw the standard exceptions: ArgumentNullException for a null reference,
 * and ArgumentException for a string that is null, empty or only whitespace.
 */
using System;

namespace Galvoto.Client
{
    internal static class Guard
    {
        public static void ThrowIfNull(object argument, string paramName)
        {
            if (argument == null)
            {
                throw new ArgumentNullException(paramName);
            }
        }

        /// <summary>
        /// Empty and whitespace-only strings such as "  " fail just as null does, and all three get
        /// the same message.
        /// </summary>
        public static void ThrowIfNullOrWhiteSpace(string argument, string paramName)
        {
            if (string.IsNullOrWhiteSpace(argument))
            {
                throw new ArgumentException("Value cannot be null or whitespace.", paramName);
            }
        }
    }
}
