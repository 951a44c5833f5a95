/*
 * Ivy-specific resolve options: the build file to edit and run, and a report subdirectory under
 * the base directory, where an empty value puts reports directly under it. The type is always Ivy
 * and is never an additional file.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.Ivy
{
    public sealed class IvyResolveOptions : ResolveOptions
    {
        public string BuildFileRelativePath { get; }
        public string ReportFilesDir { get; }
        public IvyResolveOptions(string buildFileRelativePath, string reportFilesDir) 
            : base(DependencyType.Ivy, nameof(IvyDependencyResolver), isAdditionalFile: false)
        {
            BuildFileRelativePath = buildFileRelativePath;
            ReportFilesDir = reportFilesDir;
        }
    }
}
