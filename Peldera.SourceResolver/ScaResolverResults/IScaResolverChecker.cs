namespace Peldera.SourceResolver.ScaResolverResults;

public interface IScaResolverChecker
{
    /// <summary>
    /// Returns the content of an earlier results file (.cxsca-results.json) in the scanned folder, or an empty
    /// string when there is none, or several and none at the root.
    /// </summary>
    Task<string> CheckIfItComesFromScaResolver(string projectPath);
}
