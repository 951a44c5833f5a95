/*
 * Builds and runs Gradle command lines for installation checks, dependency trees, module
 * build-file lookup and project listing. Every command is assembled the same way: the execution
 * module, the init script in partial-results mode, the task name, fixed flags, proxy parameters
 * and any additional Gradle arguments from the scan arguments. GetBuildFile and GetGradleProjects
 * check the installation first and then decide between wrapper and plain Gradle themselves. The
 * dependency methods use the caller's useWrapper flag as given. Command output is parsed with
 * regular expressions.
 */
using Peldera.Infra;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Gradle.Models;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.ProxyBuilder;
using System.Text;
using System.Text.RegularExpressions;

namespace Peldera.SourceResolver.Gradle.Services;

public sealed class GradleService : IGradleService
{
    private readonly IScanArguments _scanArguments;
    private readonly IProxyBuilder _proxyBuilder;
    private readonly IGradleCommandExecutor _gradleCommandExecutor;
    private readonly ISourceResolverConfiguration _sourceResolverConfiguration;

    public GradleService(IProxyBuilder proxyBuilder,
        IGradleCommandExecutor gradleCommandExecutor,
        IScanArgumentsProvider scanArgumentsProvider,
        ISourceResolverConfiguration sourceResolverConfiguration)
    {
        _proxyBuilder = proxyBuilder;
        _gradleCommandExecutor = gradleCommandExecutor;
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _sourceResolverConfiguration = sourceResolverConfiguration;
    }

    public Task<GradleInstallationStatus> IsInstalled(string workingDirectory, bool useWrapper,
        ExecutionEnvironment executionEnvironment)
        => _gradleCommandExecutor.IsGradleInstalled(workingDirectory, useWrapper, executionEnvironment);

    public Task<DependencyServiceResolutionResult<IGradleTextTreeRow>> ResolveDependencies(string workingDirectory,
        ExecutionEnvironment executionEnvironment, bool useWrapper = false)
    {
        Ensure.NotNullOrWhitespace(nameof(workingDirectory), workingDirectory);
        return ResolveDependencies(workingDirectory, useWrapper, executionEnvironment, "dependencies");
    }

    public Task<DependencyServiceResolutionResult<IGradleTextTreeRow>> ResolveModuleDependencies(
        string workingDirectory, string moduleName, ExecutionEnvironment executionEnvironment,
        bool useWrapper = false)
    {
        Ensure.NotNullOrWhitespace(nameof(workingDirectory), workingDirectory);
        Ensure.NotNullOrWhitespace(nameof(moduleName), moduleName);
        return ResolveDependencies(workingDirectory, useWrapper, executionEnvironment, $"{moduleName}:dependencies");
    }

    public async Task<string> GetBuildFile(string workingDirectory, string projectDirectory, string moduleName,
        ExecutionEnvironment executionEnvironment, bool useWrapper = false)
    {
        // With neither Gradle nor the wrapper available, the caller gets an empty string, the same
        // result as a failed lookup.
        var installationStatus = await IsInstalled(workingDirectory, useWrapper, executionEnvironment);
        if (!(installationStatus.GradleInstalled || installationStatus.GradleWrapperInstalled))
        {
            return string.Empty;
        }

        // Overrides the caller's flag: an installed wrapper is always preferred, and false is used
        // when only Gradle is installed, even if the caller passed true.
        useWrapper = installationStatus.GradleWrapperInstalled;
        var gradleExecutionModule = GradleUtils.GetGradleExecutionModule(useWrapper);
        // When no extra arguments are configured the variable stays null, and interpolation in
        // GenerateCommand renders it as nothing.
        _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.Gradle, out var gradleAdditionalParameters);
        var gradleArguments = GetGradleArguments();
        var proxyParameters = _proxyBuilder.GetProxy(_scanArguments.Proxies, true);
        // For module "app" this runs the task "app:properties", which prints that module's
        // properties, including buildFile.
        var command = $"{moduleName}:properties";
        var generatedCommand = GenerateCommand(gradleExecutionModule, command, gradleArguments, proxyParameters,
            gradleAdditionalParameters);

        var result = await _gradleCommandExecutor.ExecuteCommand(workingDirectory, generatedCommand,
            executionEnvironment);
        if (result.ExitCode != 0)
        {
            return string.Empty;
        }

        // Multiline lets ^ and $ match each output line, so "buildFile: /repo/app/build.gradle"
        // captures "/repo/app/build.gradle".
        var manifestRegex = new Regex(@"^buildFile:\s+(?<buildFile>.*?)\s*$",
            RegexOptions.Multiline | RegexOptions.Compiled);
        var manifestMatch = manifestRegex.Match(result.Output);
        // With projectDirectory "/repo", the captured path becomes "app/build.gradle": the prefix
        // is removed and the leading separator trimmed. Replace removes every occurrence, not only
        // a leading one.
        return !manifestMatch.Success
            ? string.Empty
            : manifestMatch.Groups["buildFile"].Value
                .Replace(projectDirectory, string.Empty)
                .TrimStart('/', '\\')
                .TrimEnd('\r');
    }

    public async Task<IEnumerable<string>> GetGradleProjects(string workingDirectory,
        ExecutionEnvironment executionEnvironment, bool useWrapper = false)
    {
        // A null environment falls back to GradleJdk11 for both the installation check and the
        // command.
        var installationStatus = await IsInstalled(workingDirectory, useWrapper,
            executionEnvironment ?? ExecutionEnvironment.GradleJdk11);

        if (!(installationStatus.GradleInstalled || installationStatus.GradleWrapperInstalled))
        {
            return Enumerable.Empty<string>();
        }

        useWrapper = installationStatus.GradleWrapperInstalled;
        var gradleExecutionModule = GradleUtils.GetGradleExecutionModule(useWrapper);
        _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.Gradle, out var gradleAdditionalParameters);
        var gradleArguments = GetGradleArguments();
        var proxyParameters = _proxyBuilder.GetProxy(_scanArguments.Proxies, true);
        var command = GenerateCommand(gradleExecutionModule, "projects", gradleArguments, proxyParameters,
            gradleAdditionalParameters);

        var result = await _gradleCommandExecutor.ExecuteCommand(workingDirectory, command,
            executionEnvironment ?? ExecutionEnvironment.GradleJdk11);
        // A failed listing throws here, whereas GetBuildFile returns an empty string on failure.
        if (result.ExitCode != 0)
            throw new Exceptions.FetchGradleProjectsException();

        var projects = new List<string>();
        // "Project ':lib:core'" yields "lib:core": only the leading colon is trimmed. The match is
        // case-sensitive, so "Root project 'demo'" is not captured. Distinct then removes repeated
        // names.
        var projectRegex = new Regex(@"Project '(?<project>[^']+)'", RegexOptions.Compiled);
        foreach (Match match in projectRegex.Matches(result.Output))
        {
            projects.Add(match.Groups["project"].Value.Trim().TrimStart(':'));
        }

        return projects.Distinct();
    }

    /// <summary>
    /// No installation check is done here, so the caller's useWrapper decides the execution module
    /// directly.
    /// </summary>
    private Task<DependencyServiceResolutionResult<IGradleTextTreeRow>> ResolveDependencies(
        string workingDirectory,
        bool useWrapper, ExecutionEnvironment executionEnvironment, string dependenciesTaskName)
    {
        var gradleExecutionModule = GradleUtils.GetGradleExecutionModule(useWrapper);
        _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.Gradle, out var gradleAdditionalParameters);
        var gradleArguments = GetGradleArguments();
        var proxyParameters = _proxyBuilder.GetProxy(_scanArguments.Proxies, true);
        var generatedCommand = GenerateCommand(gradleExecutionModule, dependenciesTaskName, gradleArguments,
            proxyParameters,
            gradleAdditionalParameters);

        return _gradleCommandExecutor.RunGradleDependenciesCommand(workingDirectory, generatedCommand,
            executionEnvironment);
    }

    /// <summary>
    /// Parts are joined with single spaces even when empty, so a missing proxy or missing
    /// additional arguments leaves only extra spaces in the command.
    /// </summary>
    private string GenerateCommand(string executionModule, string taskName, string gradleArguments,
        string proxyParameters, string gradleAdditionalParameters)
    {
        var sb = new StringBuilder();
        sb.Append($"{executionModule}");

        // The init script goes before the task name, and only in partial-results mode.
        if (_scanArguments.ShouldResolvePartialResults)
        {
            var gradleScript = GetInitGradleScript();
            sb.Append($" {gradleScript}");
        }

        sb.Append($" {taskName} {gradleArguments} {proxyParameters} {gradleAdditionalParameters}");
        return sb.ToString();
    }

    private string GetGradleArguments()
    {
        // Without partial results this gives "-q --no-daemon --no-parallel", because Trim drops
        // the trailing space. With partial results it adds the 1 GB JVM heap setting.
        var gradleArguments = $"-q --no-daemon --no-parallel {(_scanArguments.ShouldResolvePartialResults switch { false => string.Empty, _ => "-Dorg.gradle.jvmargs=-Xmx1g" })}".Trim();
        // When package-manager proxying is disabled, both proxy-host system properties are
        // appended with no value.
        return _sourceResolverConfiguration.DisablePackageManagersProxy switch
        {
            true => gradleArguments + " -Dhttp.proxyHost -Dhttps.proxyHost",
            false => gradleArguments
        };
    }

    private static string GetInitGradleScript()
        => $"--init-script /usr/share/gradle/init.gradle";
}
