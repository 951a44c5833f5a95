/*
 * Holds deps.json libraries, keyed by name, each carrying its type.
 */
using System.Collections.Generic;

namespace Peldera.SourceResolver.Nuget.DepsJson
{
    internal readonly record struct DepsJsonModel(Dictionary<string, DotnetLibrary> Libraries)
    {
    }
}
