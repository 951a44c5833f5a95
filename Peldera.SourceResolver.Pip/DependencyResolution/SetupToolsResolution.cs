/*
 * Resolves dependencies of a setuptools project in a throwaway virtual environment, in two passes.
 * The project is installed, its name is taken from pip's output, its tree is printed, and its
 * extras and requirements are read from its metadata. These results are recorded as non-dev
 * dependencies. If there are extras, the project is installed with them and the tree is printed
 * again. Top-level blocks already seen in the first tree are dropped, and the rest are recorded as
 * dev. Exceptions become a status and message on the service, and the venv wrapper is disposed
 * once created.
 */
using System;
using System.Collections.Generic;
using System.IO.Abstractions;
using System.Linq;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.Pip.CommandExecution;
using Peldera.SourceResolver.Pip.Models;
using Peldera.SourceResolver.Pip.Parsers;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.ProxyBuilder;

namespace Peldera.SourceResolver.Pip.DependencyResolution
{
  internal sealed class SetupToolsResolution : IPipResolutionService
  {
    private readonly IPipOutputParserProvider _pipOutputParserProvider;
    private readonly IOperatingSystemProvider _operatingSystemProvider;
    private readonly IScanArguments _scanArguments;
    private readonly PackageManagersDomain.ProxyBuilder.IProxyBuilder _proxyBuilder;
    private readonly string _temporaryFilesPath;
    private readonly Logging.Abstractions.Interfaces.IExtendedLogger _logger;
    private readonly IFileSystem _fileSystem;

    public SetupToolsResolution(IPipOutputParserProvider pipOutputParserProvider,
      IOperatingSystemProvider operatingSystemProvider,
      IProjectContextProvider projectContextProvider,
      PackageManagersDomain.ProxyBuilder.IProxyBuilder proxyBuilder,
      Logging.Abstractions.Interfaces.IExtendedLogger logger,
      IFileSystem fileSystem)
    {
      IProjectContext projectContext = projectContextProvider.GetProjectContext();
      _temporaryFilesPath = projectContext.TemporaryFilesPath;
      _scanArguments = projectContext.ScanArguments;
      _pipOutputParserProvider = pipOutputParserProvider;
      _operatingSystemProvider = operatingSystemProvider;
      _proxyBuilder = proxyBuilder;
      _fileSystem = fileSystem;
      _logger = logger;
    }

    public async Task ResolveDependencies(IDependencyResolutionService dependencyResolutionService, IPipCommandExecutor commandExecutor, string baseDirectory, string manifestFilePath)
    {
      if (commandExecutor == null)
      {
        dependencyResolutionService.SetMessage("No Pip package manager is installed");
        _logger.Error("No Pip package manager is installed");

        return;
      }

      string proxy = _proxyBuilder.GetProxy(_scanArguments.Proxies, false);

      Dictionary<string, string> proxyEnvVars = string.IsNullOrEmpty(proxy)
        ? null
        : new Dictionary<string, string> { { "https_proxy", proxy } };

      var venvName = GenerateVirtualEnvName;
      var venvPath = _fileSystem.Path.Combine(_temporaryFilesPath, venvName);
      string workingFolder = _fileSystem.Path.Combine(baseDirectory, _fileSystem.Path.GetDirectoryName(manifestFilePath) ?? string.Empty);
      // Falls back to "." only when GetDirectoryName returns null; this path feeds the install
      // target, not the working folder.
      string manifestDirectoryPath = _fileSystem.Path.GetDirectoryName(manifestFilePath) ?? ".";
      string manifestDirectoryRelativePath = manifestDirectoryPath != "."
        ? _fileSystem.Path.GetRelativePath(baseDirectory, manifestDirectoryPath)
        : ".";

      // A relative path other than "." gets "." and the separator in front, so "sub" becomes
      // "./sub" on Unix.
      manifestDirectoryRelativePath = manifestDirectoryRelativePath != "."
        ? $".{_fileSystem.Path.DirectorySeparatorChar}{_fileSystem.Path.GetRelativePath(baseDirectory, manifestDirectoryPath)}"
        : ".";
      DisposableFolder? envFolder = null;

      try
      {
        // The venv is created from the manifest folder, and envFolder is set only afterwards, so a
        // failed creation leaves nothing to dispose.
        await commandExecutor.CreateVirtualEnv(venvPath, workingFolder);

        envFolder = CreateEnvFolder(venvPath);

        // Core project and core dev dependencies
        await commandExecutor.InstallPipDependencyTreeModule(proxyEnvVars, venvPath, baseDirectory);
        _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.Pip, out string? pipAdditionalParameters);
        // Installs the project without extras, with baseDirectory as working folder; its output is
        // used only to find the project name.
        var coreProjectResult = await InstallDependencies(proxyEnvVars, commandExecutor, pipAdditionalParameters, baseDirectory, manifestDirectoryRelativePath, venvPath);
        // This name drives both tree commands and the metadata query, and it may be empty.
        var projectName = GetProjectName(coreProjectResult.Output);
        var requiredDependenciesOutput = await commandExecutor.GenerateDependencyTree(venvPath, baseDirectory, projectName);
        // Metadata failures do not abort: they yield no extras and an empty requirement set, and
        // the first tree is still recorded.
        var (projectDevScopes, projectRequirements) = await GetProjectMetadata(proxyEnvVars, commandExecutor, baseDirectory, projectName, venvPath);

        // Records the first tree as non-dev and sets SUCCESS before any dev work, so a project
        // without extras ends with this result.
        PopulateDependencyResolution(dependencyResolutionService, projectRequirements, requiredDependenciesOutput.Output, manifestFilePath);

        if (string.IsNullOrEmpty(projectDevScopes))
        {
          return;
        }

        // Builds an install target naming the extras; see GetInstallOptionsWithScopes for the
        // exact format.
        var coreDevDependencies = GetInstallOptionsWithScopes(manifestDirectoryRelativePath, projectDevScopes);
        await InstallDependencies(proxyEnvVars, commandExecutor, pipAdditionalParameters, baseDirectory, coreDevDependencies, venvPath);
        var requiredDevDependenciesOutput = await commandExecutor.GenerateDependencyTree(venvPath, baseDirectory, projectName);
        // The second tree still holds the first pass's packages, and removing those blocks leaves
        // only packages added by the extras to be marked dev.
        var dependenciesOutput = CleanDependencies(requiredDependenciesOutput.Output, requiredDevDependenciesOutput.Output);

        // Calls the service a second time; it again sets SUCCESS and marks direct dependencies
        // against the same requirement set.
        PopulateDependencyResolution(dependencyResolutionService, projectRequirements, dependenciesOutput, manifestFilePath, isDevelopment: true);
      }
      catch (PackageManagerException packageManagerException)
      {
        packageManagerException.Log(_logger);

        dependencyResolutionService.SetDependencyResolverStatus(packageManagerException.Status);

        dependencyResolutionService.SetMessage($"Pip package manager failed - {packageManagerException.Message}");
      }
      catch (Exception ex)
      {
        _logger.Warning("SetupToolsResolution failed.", ex);

        dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.FAILED);

        dependencyResolutionService.SetMessage($"Pip package manager failed - {ex.Message}");
      }
      finally
      {
        envFolder?.Dispose();
      }

    }

    /// <summary>
    /// Strips single quotes from the extras, then wraps them in single quotes when partial results
    /// are allowed, otherwise in double quotes. The result follows the manifest path and a
    /// separator, or directly follows "." at the root. For example, extras "dev, test" without
    /// partial results give ."dev, test" at the root and ./sub/"dev, test" under "./sub".
    /// </summary>
    private string GetInstallOptionsWithScopes(string manifestDirectoryRelativePath, string optionalScopes)
    {
      optionalScopes = optionalScopes.Replace("'", string.Empty);

      if (_scanArguments.ShouldResolvePartialResults)
      {
        optionalScopes = $"'{optionalScopes}'";
      }
      else
      {
        optionalScopes = $"\"{optionalScopes}\"";
      }

      return manifestDirectoryRelativePath != "."
        ? $"{manifestDirectoryRelativePath}{_fileSystem.Path.DirectorySeparatorChar}{optionalScopes}"
        : $".{optionalScopes}";
    }

    private static async Task<CommandResult> InstallDependencies(
      IDictionary<string, string> proxyEnvVars,
      IPipCommandExecutor commandExecutor,
      string? pipAdditionalParameters,
      string workingFolder,
      string options,
      string venvPath)
    {
      return await commandExecutor.InstallUsingSetupTools(proxyEnvVars, pipAdditionalParameters, workingFolder, options, venvPath);
    }

    /// <summary>
    /// Reads the first "Provides-Extra:" value as the extras; "None" in any case counts as no
    /// extras, so "Provides-Extra: dev" gives "dev". A failed command is logged, and any exception
    /// is logged and swallowed. Both cases return empty extras and an empty requirement set.
    /// </summary>
    private async Task<(string projectScopes, IReadOnlySet<SetupToolsRequirement> projectRequirements)> GetProjectMetadata(
      IDictionary<string, string> proxyEnvVars,
      IPipCommandExecutor commandExecutor,
      string workingFolder,
      string projectName,
      string venvPath)
    {
      try
      {
        var projectMetadataResult = await commandExecutor.GetProjectMetadataFromSetupTools(proxyEnvVars, workingFolder, projectName, venvPath);
        if (projectMetadataResult.Success)
        {
          var projectScopesMatches = Regex.Match(projectMetadataResult.Output, @"Provides-Extra:\s(?<projectScopes>.*)");
          var projectScopes = projectScopesMatches.Success ? projectScopesMatches.Groups["projectScopes"].Value.Trim() : string.Empty;
          if (projectScopes.Equals("None", StringComparison.InvariantCultureIgnoreCase))
          {
            projectScopes = string.Empty;
          }

          return (projectScopes, ParseProjectRequirements(projectMetadataResult));
        }

        _logger.Warning($"Failed to get project metadata. Output error: {projectMetadataResult.Error}");
      }
      catch (Exception ex)
      {
        _logger.Warning("Exception occurred getting project metadata.", ex);
      }

      return (string.Empty, new HashSet<SetupToolsRequirement>());
    }

    /// <summary>
    /// Takes only the first "Requires-Dist:" line, removes brackets and quotes, and splits it on
    /// commas. Each entry's first space-separated token becomes the name, flagged dev when the
    /// entry contains "extra". For example, pytest ; extra == "dev" yields "pytest" flagged dev. An
    /// empty value or "None" yields an empty set.
    /// </summary>
    private static IReadOnlySet<SetupToolsRequirement> ParseProjectRequirements(CommandResult result)
    {
      var setupToolsRequirements = new HashSet<SetupToolsRequirement>();
      var projectMetadataRequirementMatches = Regex.Match(result.Output, @"Requires-Dist:\s(?<projectRequirements>.*)");
      var projectRequirements = projectMetadataRequirementMatches.Success ? projectMetadataRequirementMatches.Groups["projectRequirements"].Value.Trim() : string.Empty;
      if (string.IsNullOrEmpty(projectRequirements) || projectRequirements.Equals("None", StringComparison.InvariantCultureIgnoreCase))
      {
        return setupToolsRequirements;
      }

      projectRequirements = Regex.Replace(projectRequirements, @"[\[\]""']", string.Empty);

      var requirements = projectRequirements.Split(',');
      foreach (var requirement in requirements)
      {
        var reqParts = requirement.Trim().Split(' ');
        var isDevelopment = requirement.Contains("extra");
        if (reqParts.Length > 0)
        {
          setupToolsRequirements.Add(new(reqParts.First(), isDevelopment));
        }
      }

      return setupToolsRequirements;
    }

    /// <summary>
    /// Parses the tree output into rows and passes them to the parser provider as a non-partial
    /// result tied to the manifest path. It then sets SUCCESS. A dependency is marked direct when
    /// the requirement set contains an entry built from its name and dev flag.
    /// </summary>
    private void PopulateDependencyResolution(IDependencyResolutionService dependencyResolutionService, IReadOnlySet<SetupToolsRequirement> requirements, string dependenciesOutput, string manifestFilePath, bool isDevelopment = false)
    {
      var resolvedDependencies = _pipOutputParserProvider.Parse(dependenciesOutput);

      // Flags are set before ResolveTreeDependencies, so the rows it receives, and the lookup keys
      // below, already carry the dev flag.
      if (isDevelopment) { MarkDependenciesAsDev(resolvedDependencies); }

      var dependencyServiceResolutionResult = new DependencyServiceResolutionResult<Parsers.PipTreeRow>
      {
        IsPartialResult = false,
        Dependencies = resolvedDependencies,
        ManifestFileRelativePath = manifestFilePath
      };

      _pipOutputParserProvider.ResolveTreeDependencies(dependencyServiceResolutionResult, dependencyResolutionService);

      dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.SUCCESS);
      dependencyResolutionService.MarkDependenciesAsDirect(resolvedDependency =>
        requirements.Contains(new(resolvedDependency.Id.Name, resolvedDependency.IsDevelopment)));
    }

    private DisposableFolder CreateEnvFolder(string venvPath) => new(venvPath, _logger, _operatingSystemProvider, _fileSystem);

    private static string GenerateVirtualEnvName => Guid.NewGuid().ToString();

    /// <summary>
    /// Takes the names on the first "Successfully built" line and removes each name also seen in a
    /// "Collecting" line. The first name left is returned. For example, "Collecting legacy==1.0"
    /// with "Successfully built myproj legacy" returns "myproj". No match, or no name left, returns
    /// an empty string.
    /// </summary>
    private static string GetProjectName(string output)
    {
      var projectNameMatches = Regex.Match(output, @"Successfully\s+built\s+(?<projectName>.*)");
      // A name ends at the first newline, whitespace, "=", "<", ">", "!", "+", ",", "~" or "*", so
      // "legacy==1.0" yields "legacy".
      var collectingMatches = Regex.Matches(output, @"Collecting\s+(?<dependency>[^\n=\s<>!+,~\*]*)");

      var projectName = projectNameMatches.Success ? projectNameMatches.Groups["projectName"].Value.Trim() : string.Empty;
      if (string.IsNullOrEmpty(projectName))
      {
        return projectName;
      }

      var projectNames = projectName
        .Split(' ')
        .Select(n => n.Trim())
        .Where(n => !string.IsNullOrEmpty(n))
        .ToList();

      foreach (Match match in collectingMatches)
      {
        var dependency = match.Groups["dependency"].Value.Trim();
        var index = projectNames.IndexOf(dependency);
        if (index >= 0)
        {
          projectNames.RemoveAt(index);
        }
      }

      if (projectNames.Count > 0)
      {
        return projectNames[0];
      }

      return string.Empty;
    }

    /// <summary>
    /// Splits both outputs into top-level blocks, each running from a line that starts with a word
    /// character up to the next such line, using the platform newline. Every dev block whose
    /// trimmed text equals a first-tree block is replaced away. For example, first "a==1\n  - b"
    /// and dev "a==1\n  - b\npytest==7" leave "\npytest==7".
    /// </summary>
    private static string CleanDependencies(string simpleOutput, string devOutput)
    {
      var simpleOutputMatches = Regex.Matches(simpleOutput, $@"(.|{Environment.NewLine})+?(?={Environment.NewLine}\w|\Z)");
      foreach (Match match in Regex.Matches(devOutput, $@"(.|{Environment.NewLine})+?(?={Environment.NewLine}\w|\Z)"))
      {
        // Blank blocks are skipped so they never trigger a Replace.
        if (string.IsNullOrEmpty(match.Value.Trim()))
        {
          continue;
        }

        if (simpleOutputMatches.FirstOrDefault(p => p.Value.Trim() == match.Value.Trim()) is not null &&
            !string.IsNullOrEmpty(match.Value.Trim()))
        {
          devOutput = devOutput.Replace(match.Value, string.Empty);
        }
      }

      return devOutput;
    }

    private static void MarkDependenciesAsDev(IEnumerable<Parsers.PipTreeRow> resolvedDependencies)
    {
      foreach (var parsedDependency in resolvedDependencies)
      {
        parsedDependency.IsDevelopment = true;
      }
    }
  }
}
