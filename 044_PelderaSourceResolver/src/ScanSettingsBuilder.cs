/*
 * Prepares and tears down the per-scan state held by the providers. Scan arguments, the user
 * context and the project context are pushed into their providers so that components resolved
 * later can read them. InitializeContexts builds the user and project contexts, grants exclusive
 * permissions on the project path to that user and records diagnostics, but it does not store the
 * contexts; the caller passes them to SetupScanContexts afterward. CleanScanContexts resets only
 * the project context, so the user context and scan arguments stay as last set.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.PermissionsManagement;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;
using System.Threading.Tasks;

namespace Peldera.SourceResolver;

public sealed class ScanSettingsBuilder : IScanSettingsBuilder
{
    private readonly ISourceResolverContextProvider _sourceResolverContextProvider;
    private readonly IProjectContextProvider _projectContextProvider;
    private readonly IScanArgumentsProvider _scanArgumentsProvider;
    private readonly IUserContextProvider _userContextProvider;
    private readonly IPermissionsManager _permissionsManager;

    public ScanSettingsBuilder(ISourceResolverContextProvider sourceResolverContextProvider,
        IProjectContextProvider projectContextProvider,
        IScanArgumentsProvider scanArgumentsProvider,
        IUserContextProvider userContextProvider,
        IPermissionsManager permissionsManager)
    {
        _sourceResolverContextProvider = sourceResolverContextProvider;
        _projectContextProvider = projectContextProvider;
        _scanArgumentsProvider = scanArgumentsProvider;
        _userContextProvider = userContextProvider;
        _permissionsManager = permissionsManager;
    }

    public void SetupScanArguments(IScanArguments scanArguments)
    {
        _scanArgumentsProvider.SetScanArguments(scanArguments);
    }

    public void SetupScanContexts(IProjectContext projectContext, IUserContext userContext)
    {
        _projectContextProvider.SetProjectContext(projectContext);
        _userContextProvider.SetUserContext(userContext);
    }

    public void CleanScanContexts()
    {
        _projectContextProvider.ResetProjectContext();
    }

    /// <summary>
    /// The order matters: the user context is needed for the permission grant, and diagnostics are
    /// written into the scope of the newly created project context. A failure in any of these
    /// awaits propagates to the caller, and nothing here undoes earlier steps.
    /// </summary>
    public async Task<(IUserContext userContext, IProjectContext projectContext)> InitializeContexts(ScanArguments scanArguments, string projectPath)
    {
        var userContext = GetUserContext(scanArguments);
        var projectContext = await GetProjectContext(projectPath, scanArguments);
        await _permissionsManager.AssignExclusivePermissions(projectPath, userContext);
        InitializeDiagnostics(projectContext, scanArguments);
        return (userContext, projectContext);
    }

    private IUserContext GetUserContext(ScanArguments scanArguments)
    {
        var userContext = _sourceResolverContextProvider.GetUserContext(scanArguments);
        return userContext;
    }

    private async Task<IProjectContext> GetProjectContext(string projectPath, ScanArguments scanArguments)
    {
        var projectContext = await _sourceResolverContextProvider.CreateProjectContext(projectPath, scanArguments);
        return projectContext;
    }

    /// <summary>
    /// Records whether dependencies are resolved locally and the partial-results setting. When
    /// environment variables are given, it also records only their names, joined by commas; for
    /// example, keys A and B give "A,B". Values are never written, and a null dictionary leaves
    /// that entry out.
    /// </summary>
    private static void InitializeDiagnostics(IScanContext projectContext, IScanArguments scanArguments)
    {
        IScanMetadataCollectionScope diagnostics = projectContext.GetCurrentDiagnosticsScope();
        diagnostics.AddDiagnosticBoolValue("ShouldResolveDependenciesLocally", scanArguments.ShouldResolveDependenciesLocally);
        if (scanArguments.EnvironmentVariables != null)
        {
            diagnostics.AddDiagnosticStringValue("EnvironmentVariables", string.Join(",", scanArguments.EnvironmentVariables.Keys));
        }
        diagnostics.AddDiagnosticStringValue("ShouldResolvePartialResults", scanArguments.ShouldResolvePartialResults);
    }
}
