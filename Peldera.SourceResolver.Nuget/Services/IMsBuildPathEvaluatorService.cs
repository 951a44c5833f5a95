using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using System.IO;

using System.Diagnostics.CodeAnalysis;

using System.Threading.Tasks;

namespace Peldera.SourceResolver.Nuget.Services;

/// <summary>
/// Service to evaluate the MsBuild dll path.
/// </summary>
public interface IMsBuildPathEvaluatorService
{
    /// <summary>
    /// dotnet cli doesn't implicitly resolve MsBuild path so we need to resolve it; this cannot be done in an
    /// OS-specific way because the MsBuild is dependent on the VS version:
    /// /Applications/Xcode.app/Contents/Developer/usr/share/xamarin/MSBuild/15.0/Microsoft.Common.props
    /// /Applications/Xcode-13.3.0-Release.Candidate.app/Contents/SharedFrameworks/MSBuild/15.0/Microsoft.Common.props
    /// /Applications/Xcode.app/Contents/Developer/usr/share/xamarin/MSBuild/15.0/Microsoft.Common.props
    /// </summary>
    /// <returns>True if MsBuild is required and not implicitly resolved by dotnet cli.</returns>
    Task<bool> MsBuildRequired(ExecutionEnvironment executionEnvironment);

    /// <summary>
    /// dotnet cli doesn't implicitly resolve MsBuild path so we need to resolve it; this cannot be done in an
    /// OS-specific way because the MsBuild is dependent on the VS version:
    /// /Applications/Xcode.app/Contents/Developer/usr/share/xamarin/MSBuild/15.0/Microsoft.Common.props
    /// /Applications/Xcode-13.3.0-Release.Candidate.app/Contents/SharedFrameworks/MSBuild/15.0/Microsoft.Common.props
    /// /Applications/Xcode.app/Contents/Developer/usr/share/xamarin/MSBuild/15.0/Microsoft.Common.props
    /// </summary>
    /// <returns>Path to MsBuild dll.</returns>
    [SuppressMessage("Microsoft.Performance", "CA1822:Mark members as static", Justification = "Override.")]
    Task<string> MsBuildDllPath(ExecutionEnvironment executionEnvironment);
}
