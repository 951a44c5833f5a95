/*
 * Holds the lowercase type strings that a deps.json library can carry: "package", "project" or
 * "reference". These are the values expected in DotnetLibrary.Type.
 */
namespace Peldera.SourceResolver.Nuget.DepsJson
{
    /// <summary>
    /// https://github.com/dotnet/sdk/blob/c527b338dc06321323c8450e4e67bc8643f03e2b/src/Cli/dotnet/commands/dotnet-pack/LibraryExporter.cs#L238
    /// </summary>
    internal static class LibraryTypes
    {
        internal const string Package = "package";

        internal const string Project = "project";

        internal const string Reference = "reference";
    }
}
