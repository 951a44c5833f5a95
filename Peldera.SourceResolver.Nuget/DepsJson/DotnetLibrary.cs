/*
 * Holds one deps.json library entry, which records only the library's type.
 */
namespace Peldera.SourceResolver.Nuget.DepsJson
{
    internal readonly record struct DotnetLibrary(string Type)
    {
    }
}
