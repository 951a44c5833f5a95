/*
 * Looks up embedded resources and custom attributes in the assembly that calls these helpers, not
 * in this library.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Peldera.Infra
{
    public static class AssemblyUtils
    {
        public static Stream GetEmbeddedResource(string relativePath)
        {
            Ensure.NotNullOrWhitespace(nameof(relativePath), relativePath);

            // Read here so that the caller's assembly is the one searched.
            Assembly callingAssembly = Assembly.GetCallingAssembly();
            // Backslashes become dots to match manifest names, so "Data\\a.json" matches a name
            // such as "Peldera.Data.a.json". The first name ending with that text is opened, and
            // no match throws FileNotFoundException.
            return callingAssembly
                .GetManifestResourceNames()
                .Where(a => a.EndsWith(relativePath.Replace('\\', '.')))
                .FirstOrNone()
                .Case(
                    _ => callingAssembly.GetManifestResourceStream(_),
                    () =>
                    {
                        throw new FileNotFoundException($"{nameof(GetEmbeddedResource)} failed [{nameof(relativePath)}={relativePath}]");
                    });
        }

        public static IReadOnlyCollection<T> GetCustomAssemblyAttribute<T>() =>
            Assembly.GetCallingAssembly().GetCustomAttributes(typeof(T), false).Cast<T>().ToList();
    }
}
