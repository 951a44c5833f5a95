/*
 * Prepares and tears down the shared state a scan depends on. The setup methods write scan
 * arguments, project context and user context into their providers, and CleanScanContexts resets
 * the project context and clears the user context. InitializeContexts builds the user and project
 * contexts through the source resolver context provider, grants the user exclusive permissions on
 * the project path and records diagnostics. It returns both contexts without storing them in the
 * providers.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.PermissionsManagement;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;
using System.Threading.Tasks;

namespace Peldera.SourceResolver
{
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

        /// <summary>
        /// Stores each context in its own provider; nothing here checks for null or for a context
        /// that is already stored.
        /// </summary>
        public void SetupScanContexts(IProjectContext projectContext, IUserContext userContext)
        {
             _projectContextProvider.SetProjectContext(projectContext);
             _userContextProvider.SetUserContext(userContext);
        }

        /// <summary>
        /// Resets the project context through its dedicated method but clears the user context by
        /// setting null, undoing SetupScanContexts; scan arguments set by SetupScanArguments stay
        /// in place.
        /// </summary>
        public void CleanScanContexts()
        {
            _projectContextProvider.ResetProjectContext();
            _userContextProvider.SetUserContext(null);
        }

        /// <summary>
        /// Order matters: permission assignment needs the user context, and diagnostics need the
        /// project context's current scope. If context creation or permission assignment throws, no
        /// diagnostics are recorded.
        /// </summary>
        public async Task<(IUserContext UserContext, IProjectContext ProjectContext)> InitializeContexts(ScanArguments scanArguments, IPrivateDependencyInfo privateDependencyInfo, string projectPath, string temporaryFilesPath)
        {
            var userContext = GetUserContext(scanArguments);
            var projectContext = await GetProjectContext(projectPath, temporaryFilesPath, scanArguments, privateDependencyInfo);

            await _permissionsManager.AssignExclusivePermissions(projectPath, userContext);

            InitializeDiagnostics(projectContext, scanArguments);

            return (userContext, projectContext);
        }

        private IUserContext GetUserContext(IScanArguments scanArguments)
        {
            return _sourceResolverContextProvider.GetUserContext(scanArguments);
        }

        private async Task<IProjectContext> GetProjectContext(string projectPath, string temporaryFilesPath, ScanArguments scanArguments, IPrivateDependencyInfo privateDependencyInfo)
        {
            return await _sourceResolverContextProvider.CreateProjectContext(projectPath, temporaryFilesPath, scanArguments, privateDependencyInfo);
        }

        private static void InitializeDiagnostics(IScanContext projectContext, IScanArguments scanArguments)
        {
            var scope = projectContext.GetCurrentDiagnosticsScope();

            // The key comes from nameof, so it reads "ShouldResolveDependenciesLocally" and
            // follows any rename of the property.
            scope.AddDiagnosticBoolValue(nameof(scanArguments.ShouldResolveDependenciesLocally), scanArguments.ShouldResolveDependenciesLocally);

            // Only variable names are recorded, never their values; keys PATH and HOME give
            // "PATH,HOME", in the order Keys enumerates them. When the collection is null the
            // entry is omitted entirely.
            if (scanArguments.EnvironmentVariables != null)
            {
                scope.AddDiagnosticStringValue("EnvironmentVariables", string.Join(",", scanArguments.EnvironmentVariables.Keys));
            }

            // Keyed by nameof as well, so the entry name is "ShouldResolvePartialResults".
            scope.AddDiagnosticStringValue(nameof(scanArguments.ShouldResolvePartialResults), scanArguments.ShouldResolvePartialResults);
        }
    }
}
