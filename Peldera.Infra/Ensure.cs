/*
 * Argument guards that throw ArgumentException when a check fails and return silently otherwise.
 * They are marked for aggressive inlining, and debugger stepping passes over them. The
 * null-or-empty and null-or-whitespace checks call NotNull first, so a null argument gets the null
 * message rather than the empty one.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Peldera.Infra
{
    [DebuggerStepThrough]
    public static class Ensure
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void That(string message, bool condition)
        {
            if (!condition)
            {
                throw new System.ArgumentException(message);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void NotNull<TValue>(string parameterName, TValue value)
        {
            if (value == null)
            {
                throw new System.ArgumentException("value cannot be null", parameterName);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void NotNullOrWhitespace(string parameterName, string value)
        {
            NotNull(parameterName, value);
            if (value.IsNullOrWhitespace())
            {
                throw new System.ArgumentException("value cannot be whitespace", parameterName);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void NotNullOrEmpty<TItem>(string parameterName, IReadOnlyCollection<TItem> collection)
        {
            NotNull(parameterName, collection);
            if (collection.Count == 0)
            {
                throw new System.ArgumentException("Value cannot be empty", parameterName);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void NotNullOrEmpty<TItem>(string parameterName, IEnumerable<TItem> collection)
        {
            NotNull(parameterName, collection);
            if (collection.Any() == false)
            {
                throw new System.ArgumentException("Value cannot be empty", parameterName);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void DirectoryExists(string directoryPath)
        {
            if (Directory.Exists(directoryPath) == false)
            {
                throw new System.ArgumentException($"Directory does not exist \"{directoryPath}\"");
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void FileExists(string filePath)
        {
            if (File.Exists(filePath) == false)
            {
                throw new System.ArgumentException($"File does not exist \"{filePath}\"");
            }
        }
    }
}
