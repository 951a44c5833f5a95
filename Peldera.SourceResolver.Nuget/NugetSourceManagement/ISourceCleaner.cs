/*
 * Declares a contract for cleaning the package sources in a NuGet config file.
 */
using System.Threading.Tasks;

namespace Peldera.SourceResolver.Nuget.NugetSourceManagement;

public interface ISourceCleaner
{
    Task CleanNugetConfigSources(string nugetConfigPath);
}
