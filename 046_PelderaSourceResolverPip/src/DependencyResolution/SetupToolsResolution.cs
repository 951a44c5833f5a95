/*
 * Resolves dependencies of a setuptools-based project in a temporary virtual environment, in up to
 * two passes. The first pass installs the project from the manifest's directory, takes the project
 * name from the install output, and reports that project's dependency tree as required
 * dependencies, with direct ones taken from the Requires-Dist metadata. If the metadata lists
 * Provides-Extra scopes, the second pass reinstalls with those extras, regenerates the tree,
 * removes the blocks already present in the first tree, and reports what remains as development
 * dependencies. Errors after the env is created become a status and message on the resolution
 * service, and the env folder and scope are disposed in finally blocks.
 */
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.Pip.CommandExecution;
using Peldera.SourceResolver.Pip.Models;
using Peldera.SourceResolver.Pip.Proxy;
using System.Text.RegularExpressions;
using Peldera.SourceResolver.Infrastructure.HttpRequests;

namespace Peldera.SourceResolver.Pip.DependencyResolution;

internal sealed class SetupToolsResolution : IPipResolutionService
{
    /// <summary>
    /// Parses tree text into rows and feeds them to the resolution service; used once per pass.
    /// </summary>
    private readonly IPipTextTreeRowParserProvider _pipTextTreeRowParserProvider;
    private readonly IOperatingSystemProvider _operatingSystemProvider;
    private readonly IPipProxyBuilder _proxyBuilder;
    /// <summary>
    /// Read once at construction, so proxies and additional pip parameters are fixed for this
    /// instance.
    /// </summary>
    private readonly IScanArguments _scanArguments;
    private readonly IExtendedLogger _logger;

    public SetupToolsResolution(
        IPipTextTreeRowParserProvider pipTextTreeRowParserProvider,
        IOperatingSystemProvider operatingSystemProvider,
        IScanArgumentsProvider scanArgumentsProvider,
        IPipProxyBuilder proxyBuilder,
        IExtendedLogger logger)
    {
        _pipTextTreeRowParserProvider = pipTextTreeRowParserProvider;
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _operatingSystemProvider = operatingSystemProvider;
        _proxyBuilder = proxyBuilder;
        _logger = logger;
    }

    public async Task ResolveDependencies(
        IDependencyResolutionService dependencyResolutionService,
        IPipCommandExecutor pipCommandExecutor,
        IScanMetadataCollectionScope scope,
        string manifestFilePath)
    {
        // Disposed in the outer finally, which also covers the early return below.
        var internalScope = scope.StartNewScope("SetupToolsResolution");
        try
        {
            // Without an executor only a message is set; the status is not changed and no env is
            // created.
            if (pipCommandExecutor == null)
            {
                dependencyResolutionService.SetMessage("No Pip package manager is installed");
                _logger.Error("No Pip package manager is installed");
                return;
            }

            var proxyEnvVars = _scanArguments.Proxies.IsNullOrEmpty()
                ? null
                : _proxyBuilder.GetProxy(_scanArguments.Proxies);
            var envName = GenerateVirtualEnvName;
            var workingFolder = Path.GetTempPath();
            // Runs outside the inner try, so a failure here propagates to the caller instead of
            // becoming a status.
            await pipCommandExecutor.CreateVirtualEnv(envName, workingFolder);
            // GetDirectoryName returns null for a root or null path, which falls back to "."; a
            // bare file name yields an empty string, which is kept as is.
            var manifestDirectory = Path.GetDirectoryName(manifestFilePath) ?? ".";
            DisposableFolder envFolder = null;

            try
            {
                envFolder = CreateEnvFolder(workingFolder, envName);
                await pipCommandExecutor.InstallPipDependencyTreeModule(proxyEnvVars, envName, workingFolder);
                _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.Pip, out var pipAdditionalParameters);
                // The first install passes only the manifest directory, so the project is
                // installed without extras; an unsuccessful result throws
                // InstallDependenciesFailureException, which the first catch below reports.
                var installCommandOutput =
                    await InstallDependencies(proxyEnvVars, pipCommandExecutor, pipAdditionalParameters, workingFolder,
                        manifestDirectory, envName);
                // The project name is taken from the install output and limits both generated
                // trees to this project.
                var projectName = GetProjectName(installCommandOutput.Output);

                // This tree holds only required dependencies and is kept so the later tree can be
                // compared against it.
                var requiredDependenciesOutput = await pipCommandExecutor.GenerateDependencyTree(
                    envName,
                    workingFolder, projectName);

                // If the metadata can't be read, both values come back empty, so no extras pass
                // runs and nothing is marked as direct.
                var (projectOptionalScopes, projectRequirements) = await GetProjectMetadata(proxyEnvVars,
                    pipCommandExecutor, workingFolder, projectName, envName);

                PopulateDependencyResolution(dependencyResolutionService, projectRequirements,
                    requiredDependenciesOutput.Output, manifestFilePath);

                // With no extras the first pass is the whole result and the second install is
                // skipped.
                if (string.IsNullOrEmpty(projectOptionalScopes))
                {
                    return;
                }

                var installOptionsWithScopes =
                    GetInstallOptionsWithScopes(manifestDirectory, projectOptionalScopes);

                // Installs into the same env, so the later tree covers both required and extra
                // packages.
                await InstallDependencies(proxyEnvVars, pipCommandExecutor, pipAdditionalParameters, workingFolder,
                    installOptionsWithScopes, envName);
                var allDependenciesOutput =
                    await pipCommandExecutor.GenerateDependencyTree(envName, workingFolder, projectName);
                // Leaves only the blocks that the extras added, so a package already in the first
                // tree is not reported again as development.
                var developmentDependenciesOutput =
                    CleanDependencies(requiredDependenciesOutput.Output, allDependenciesOutput.Output);

                // The second call sets the status to Success again and marks directness with the
                // development flag set.
                PopulateDependencyResolution(dependencyResolutionService, projectRequirements,
                    developmentDependenciesOutput, manifestFilePath, true);
            }
            catch (PackageManagerException packageManagerException)
            {
                packageManagerException.Log(_logger);
                dependencyResolutionService.SetDependencyResolverStatus(packageManagerException.Status);
                dependencyResolutionService.SetMessage($"Pip package manager failed - {packageManagerException.Message}");
            }
            catch (Exception e)
            {
                _logger.Warning("SetupToolsResolution failed.", e);
                dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.ExecutionFailure);
                dependencyResolutionService.SetMessage($"Pip package manager failed - {e.Message}");
            }
            finally
            {
                envFolder?.Dispose();
            }
        }
        finally
        {
            internalScope?.Dispose();
        }
    }

    /// <summary>
    /// Builds the install target for extras. Example: manifestDirectory "/src/app" with scopes
    /// "'dev'" becomes "dev" after quote removal and then /src/app/.\"dev\" on non-Windows systems;
    /// on Windows the scopes are wrapped in plain double quotes instead.
    /// </summary>
    private string GetInstallOptionsWithScopes(
        string manifestDirectory,
        string optionalScopes)
    {
        optionalScopes = optionalScopes.Replace("'", string.Empty);

        optionalScopes = _operatingSystemProvider.IsWindows()
            ? $"\"{optionalScopes}\""
            : $"\\\"{optionalScopes}\\\"";

        return $"{manifestDirectory}{Path.DirectorySeparatorChar}.{optionalScopes}";
    }

    /// <summary>
    /// Turns an unsuccessful command result into an exception tagged with the SetupTools module
    /// type, so callers never parse output from a failed install.
    /// </summary>
    private static async Task<CommandResult> InstallDependencies(IDictionary<string, string> proxyEnvVars,
        IPipCommandExecutor pipCommandExecutor, string pipAdditionalParameters, string workingFolder, string options,
        string envName)
    {
        var result = await pipCommandExecutor.InstallUsingSetupTools(proxyEnvVars, pipAdditionalParameters,
            workingFolder, options, envName);

        if (!result.Success)
        {
            throw new InstallDependenciesFailureException("Failed to install", ResolvingModuleType.SetupTools);
        }

        return result;
    }

    /// <summary>
    /// Never throws: a failed command or any exception is logged as a warning and yields an empty
    /// scope string and an empty requirement set.
    /// </summary>
    private async Task<(string projectOptionalScopes, IReadOnlySet<SetupToolsRequirement> projectRequirements)>
        GetProjectMetadata(IDictionary<string, string> proxyEnvVars, IPipCommandExecutor pipCommandExecutor,
            string workingFolder, string projectName, string envName)
    {
        try
        {
            var projectMetadataCommandOutput = await pipCommandExecutor.GetProjectMetadataFromSetupTools(proxyEnvVars,
                workingFolder, projectName, envName);

            if (projectMetadataCommandOutput.Success)
            {
                // Only the first Provides-Extra line is read; '.' stops at '\n', and Trim then
                // drops any trailing '\r'.
                var optionalScopesMatch =
                    Regex.Match(projectMetadataCommandOutput.Output, "Provides-Extra:\\s(?<projectScopes>.*)");

                var projectScopes = optionalScopesMatch.Success
                    ? optionalScopesMatch.Groups["projectScopes"].Value.Trim()
                    : string.Empty;

                // A value of "None" in any letter case is treated as having no extras.
                projectScopes = projectScopes.Equals("None", StringComparison.InvariantCultureIgnoreCase)
                    ? string.Empty
                    : projectScopes;


                var projectRequirements = ParseProjectRequirements(projectMetadataCommandOutput);

                return (projectScopes, projectRequirements);
            }

            _logger.Warning("Failed to get project metadata. Output error: " + projectMetadataCommandOutput.Error);
        }
        catch (Exception ex)
        {
            _logger.Warning("Exception occurred getting project metadata.", ex);
        }

        return (string.Empty, new HashSet<SetupToolsRequirement>());
    }

    /// <summary>
    /// Reads the first Requires-Dist line. Example: "['requests', 'pytest ; extra == \"dev\"']"
    /// loses its brackets and quotes to become "requests, pytest ; extra == dev", which splits on
    /// ',' into ("requests", not development) and ("pytest", development). A missing or "None"
    /// value yields an empty set.
    /// </summary>
    private static IReadOnlySet<SetupToolsRequirement> ParseProjectRequirements(CommandResult result)
    {
        var setupToolsRequirements = new HashSet<SetupToolsRequirement>();
        var requirementsMatch = Regex.Match(result.Output, "Requires-Dist:\\s(?<projectRequirements>.*)");

        var requirementsText = requirementsMatch.Success
            ? requirementsMatch.Groups["projectRequirements"].Value.Trim()
            : string.Empty;

        if (string.IsNullOrEmpty(requirementsText) ||
            requirementsText.Equals("None", StringComparison.InvariantCultureIgnoreCase))
        {
            return setupToolsRequirements;
        }

        requirementsText = Regex.Replace(requirementsText, @"[\[\]""']", string.Empty);
        foreach (var requirement in requirementsText.Split(','))
        {
            // Only the text before the first space is kept as the name, so a specifier written
            // without a space stays part of the name.
            var requirementParts = requirement.Trim().Split(' ');
            // Any requirement whose text contains "extra" is flagged as development.
            var isDevelopment = requirement.Contains("extra");
            if (requirementParts.Length == 0)
            {
                continue;
            }

            setupToolsRequirements.Add(new SetupToolsRequirement(requirementParts.First(), isDevelopment));
        }

        return setupToolsRequirements;
    }

    /// <summary>
    /// Called once per pass, and each call sets IsPartialResult to false and the status to Success.
    /// The direct-marking predicate builds a SetupToolsRequirement from the dependency's name and
    /// development flag, so the flag takes part in the lookup.
    /// </summary>
    private void PopulateDependencyResolution(
        IDependencyResolutionService dependencyResolutionService,
        IReadOnlySet<SetupToolsRequirement> requirements,
        string dependenciesOutput,
        string manifestFilePath,
        bool isDevelopment = false)
    {
        var resolvedDependencies = _pipTextTreeRowParserProvider.Parse(dependenciesOutput);
        // Rows are flagged before they are handed to the service below, so the flag is already set
        // when they are passed on.
        if(isDevelopment)
        {
            MarkDependenciesAsDev(resolvedDependencies);
        }

        var resolutionResult =
            new DependencyServiceResolutionResult<PipTextTreeRow>
            {
                IsPartialResult = false,
                Dependencies = resolvedDependencies,
                ManifestFileRelativePath = manifestFilePath,
            };

        _pipTextTreeRowParserProvider.ResolveTreeDependencies(resolutionResult, dependencyResolutionService);

        dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Success);

        dependencyResolutionService.MarkDependenciesAsDirect(resolvedDependency =>
            requirements.Contains(
                new SetupToolsRequirement(resolvedDependency.Id.Name, resolvedDependency.IsDevelopment)));
    }

    private DisposableFolder CreateEnvFolder(
        string workingFolder,
        string envName)
    {
        return new DisposableFolder(
            Path.Combine(workingFolder, envName),
            _logger,
            _operatingSystemProvider);
    }

    /// <summary>
    /// A property, so every read returns a new GUID; the caller reads it once and keeps the value.
    /// </summary>
    private static string GenerateVirtualEnvName => Guid.NewGuid().ToString();


    /// <summary>
    /// Takes the text after the first "Successfully built" and blanks out, as whole words, every
    /// name that follows "Collecting". Example: "Collecting six" plus "Successfully built myproj
    /// six" gives "myproj six", then "myproj " and finally "myproj". Returns an empty string when
    /// no build line is found.
    /// </summary>
    private static string GetProjectName(string output)
    {
        var projectNameMatch = Regex.Match(output, "Successfully\\s+built\\s+(?<projectName>.*)");
        var dependenciesWithProjectNameMatch = Regex.Matches(output, "Collecting\\s+(?<dependency>[^\n=\\s<>+,~\\*]*)");

        var projectName = projectNameMatch.Success ? projectNameMatch.Groups["projectName"].Value.Trim() : string.Empty;
        if (string.IsNullOrEmpty(projectName))
        {
            return projectName;
        }

        foreach (Match dependencyWithProjectNameMatch in dependenciesWithProjectNameMatch)
        {
            // Each collected name is inserted into the pattern unescaped between word boundaries
            // and replaced with a space; the final Trim removes the leftover spaces.
            projectName = Regex.Replace(projectName, @"\b" + dependencyWithProjectNameMatch.Groups["dependency"].Value.Trim() + @"\b", " ");
        }

        return projectName.Trim();
    }

    /// <summary>
    /// Splits each tree into blocks that start at a line beginning with a word character and run up
    /// to the next such line or the end, so a top-level row travels with its indented children.
    /// Example: with simple "a==1", "  - b" and dev "a==1", "  - b", "c==2", the block "a==1" plus
    /// "  - b" matches after trimming and is removed, leaving only the block for "c==2".
    /// </summary>
    private static string CleanDependencies(
        string simpleOutput,
        string devOutput)
    {
        var simpleOutputMatches = Regex.Matches(simpleOutput, @$"(.|{Environment.NewLine})+?(?={Environment.NewLine}\w|\Z)");
        var devOutputMatches = Regex.Matches(devOutput, @$"(.|{Environment.NewLine})+?(?={Environment.NewLine}\w|\Z)");

        foreach (Match match in devOutputMatches)
        {
            if (!string.IsNullOrEmpty(match.Value.Trim()) && simpleOutputMatches.FirstOrDefault(p => p.Value.Trim() == match.Value.Trim()) != null &&
                !string.IsNullOrEmpty(match.Value.Trim()))
            {
                // Replace removes every occurrence of the matched block text in devOutput, not
                // only the current position.
                devOutput = devOutput.Replace(match.Value, string.Empty);
            }
        }

        return devOutput;
    }

    /// <summary>
    /// Sets IsDevelopment on each row parsed from the extras-only output.
    /// </summary>
    private static void MarkDependenciesAsDev(IEnumerable<PipTextTreeRow> resolvedDependencies)
    {
        var developmentDependenciesArray = resolvedDependencies.ToArray();

        foreach (var rootDependency in developmentDependenciesArray)
        {
            rootDependency.IsDevelopment = true;
        }
    }
}
