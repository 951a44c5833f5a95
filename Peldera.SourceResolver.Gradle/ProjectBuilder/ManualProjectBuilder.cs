/*
 * Builds a GradleProject by reading the settings file text directly rather than running Gradle to
 * list projects. Lines that start with include, but not includeBuild, are parsed for quoted module
 * names, including lists that continue onto following lines. Aliases set by project(...).name
 * lines rename modules. For each module, a build file is looked for under basePath, or under its
 * parent for includeFlat modules. If none is found, the settings reader's custom name is tried,
 * then the Gradle service. The resulting map from module to relative build file goes to the base
 * class's ManageModules.
 */
using System.IO.Abstractions;
using System.Text.RegularExpressions;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Gradle.Services;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

namespace Peldera.SourceResolver.Gradle.ProjectBuilder;

public sealed class ManualProjectBuilder : BaseProjectBuilder
{
    /// <summary>
    /// The greedy .* runs from the first single quote to the last one on the line. So "':a', ':b'"
    /// comes back as one match, which the caller then splits on commas.
    /// </summary>
    private const string RegexModuleExtractor = @"(\'(.*)\')";
    private const string RegexModuleExtractorQuotes = @"(\""(.*)\"")";
    /// <summary>
    /// {0} is filled with an escaped alias name. The opening delimiter may be ''', """ or a single
    /// quote, double quote or slash, and \k forces the closing one to match it. Leading colons are
    /// skipped, and path captures the rest of the project path.
    /// </summary>
    private const string RegexModulePathExtractorByAliasTemplate = @"(find)?Project\((?<d1>'''|""""""|['""/]):*(?<path>.*)\k<d1>\).name\s*=\s*(?<d2>'''|""""""|['""/]){0}\k<d2>";
    /// <summary>
    /// path is everything before the last colon inside the delimiters, and name is the assigned
    /// alias. For example, project(':libs:core').name = 'core-lib' gives path "libs" and name
    /// "core-lib".
    /// </summary>
    private const string RegexModuleAliasExtractor = @"(find)?Project\((?<d1>'''|""""""|['""/]):*(?<path>.*):.*\k<d1>\).name\s*=\s*(?<d2>'''|""""""|['""/])(?<name>.*)\k<d2>";
    /// <summary>
    /// {0} is filled with an escaped module name, and the result is matched against every settings
    /// line to tell whether an includeFlat line names that module.
    /// </summary>
    private const string RegexIncludeFlatModule = @"includeFlat\s.*({0}).*";

    
    private readonly IGradleService _gradleService;
    private readonly IGradleSettingsFileReader _settingsFileReader;
    private readonly IFileSystem _fileSystem;
    private readonly IExtendedLogger _logger;
    private readonly Regex _regexModuleExtractor;
    private readonly Regex _regexModuleExtractorQuotes;
    private readonly IScanArguments _scanArguments;

    public ManualProjectBuilder(IGradleService gradleService,
        IGradleSettingsFileReader settingsFileReader,
        IFileSystem fileSystem,
        IExtendedLogger logger,
        IScanArgumentsProvider scanArgumentsProvider) : base(gradleService, scanArgumentsProvider, logger)
    {
        _gradleService = gradleService;
        _settingsFileReader = settingsFileReader;
        _fileSystem = fileSystem;
        _logger = logger;
        _regexModuleExtractor = new Regex(RegexModuleExtractor, RegexOptions.Compiled);
        _regexModuleExtractorQuotes = new Regex(RegexModuleExtractorQuotes, RegexOptions.Compiled);
        _scanArguments = scanArgumentsProvider.GetScanArguments();
    }

    public override int Order => 1;

    public override async Task<Maybe<GradleProject>> GetProjectModules(string projectDirectory, 
        string basePath,
        string settingsPath,
        ExecutionEnvironment executionEnvironment, bool useWrapper = false)
    {
        var settingsFileContent = new List<string>();

        if (!string.IsNullOrEmpty(settingsPath))
        {
            var settingsFile = _fileSystem.Path.Combine(projectDirectory, settingsPath);
            _logger.Debug($"Settings file: {settingsFile}");
            settingsFileContent =
                (await _settingsFileReader.ReadSettingsFileContent(settingsFile)).ToList();
        }

        var modules = new Dictionary<string, string>();
        // With no settings lines and no modules requested through scan arguments, there is nothing
        // to resolve. If modules were requested but the settings are empty, the loop below does
        // nothing and ManageModules gets an empty map.
        if (!settingsFileContent.Any() && _scanArguments.GradleModulesToInclude.IsNullOrEmpty())
        {
            return GradleProject.Empty().ToMaybe();
        }
        
        // The index is the position in settingsFileContent, taken after TrimStart so that indented
        // include lines count. includeFlat lines are selected here too.
        var includeIndexes = settingsFileContent
            .Select(x => x.TrimStart())
            .Select((value, index) => new
            {
                value,
                index,
            })
            .Where(elem =>  IsModuleToInclude(elem.value))
            .Select(i => i.index);
        var findProjectLines = GetFindProjectLines(settingsFileContent);

        foreach (var includeLineIndex in includeIndexes)
        {
            var includeLinesOffset = 0;
            do
            {
                // Carriage returns are removed so that files with CRLF endings match the same way
                // as files with LF endings.
                var currentLine = settingsFileContent[includeLineIndex + includeLinesOffset].Replace("\r", string.Empty);
                // Single-quoted matches come before double-quoted ones, so First below prefers the
                // single-quoted list when a line has both.
                var configMatch = _regexModuleExtractor.Matches(currentLine)
                    .Concat(_regexModuleExtractorQuotes.Matches(currentLine))
                    .Where(m => m.Success);

                if (configMatch.Any())
                {
                    // Example: "':a', ':b'" loses its outer quote and leading colon, then splits
                    // into "a'" and " ':b". The per-item trim of spaces, quotes and colons gives
                    // "a" and "b". A nested ":app:core" becomes "app:core", because only the outer
                    // colons are trimmed.
                    var moduleNames = configMatch.First().Value.Replace("\"", string.Empty)
                        .Trim('\'')
                        .TrimStart(':')
                        .Trim(' ')
                        .Split(',')
                        .Select(s => s.Trim(" \':\'".ToCharArray())).ToList();

                    foreach (var moduleName in moduleNames)
                    {
                        // Picks the first project or findProject line that quotes or slashes this
                        // module name, allowing leading colons. With no such line, matching runs
                        // on an empty string and fails.
                        var matcher = Regex.Match(
                            findProjectLines.FirstOrDefault(line => Regex.IsMatch(line, $@"['""/]:*{Regex.Escape(moduleName)}['""/]")) ?? string.Empty,
                            RegexModuleAliasExtractor, RegexOptions.IgnoreCase);
                        _logger.Debug($"[{moduleName}] matched ModuleAlias: {matcher.Success}");
                        if (matcher.Success)
                        {
                            
                            // For project(':libs:core').name = 'core-lib' this gives
                            // "libs:core-lib". For project(':core').name = 'x' the path is empty,
                            // so the result is just "x".
                            var moduleNameCorrected = !matcher.Groups["path"].Value.IsNullOrEmpty()
                                ? $"{matcher.Groups["path"].Value}:{matcher.Groups["name"].Value}"
                                : matcher.Groups["name"].Value ?? "";
                            await this.AddModule(projectDirectory, basePath, settingsFileContent, moduleNameCorrected,
                                modules, executionEnvironment, useWrapper);
                        }
                        else
                        {
                            await this.AddModule(projectDirectory, basePath, settingsFileContent, moduleName, modules,
                                executionEnvironment, useWrapper);
                        }
                    }
                }

                // Stops before reading past the end when the include list reaches the last line of
                // the file.
                if (settingsFileContent.Count - 1 == includeLineIndex + includeLinesOffset)
                {
                    break;
                }

                var nextLineIndex = includeLineIndex + includeLinesOffset + 1;
                // A following line that starts with a quote or a comma continues the same include
                // list. An empty line yields '\0' and ends it.
                var nextChar =
                    settingsFileContent[nextLineIndex].Replace("\r", string.Empty)
                        .TrimStart(" \r\n\t".ToCharArray())
                        .FirstOrDefault();
                if ("\"\',".ToCharArray().Contains(nextChar))
                {
                    includeLinesOffset++;
                    continue;
                }

                break;
            } while (true);
        }

        // ManageModules receives projectDirectory joined with basePath, the same directory that
        // build files were looked up under.
        var directory = _fileSystem.Path.Combine(projectDirectory, basePath);
        return (await ManageModules(projectDirectory, useWrapper, directory, modules, executionEnvironment)).ToMaybe();
    }

    private static IEnumerable<string> GetFindProjectLines(IEnumerable<string> settingsFileContent)
    {
        // Returns trimmed copies of lines that start with findProject or project. The check is
        // case-sensitive, so the IgnoreCase alias regexes only ever see lines in these two
        // spellings.
        return settingsFileContent.Select(line => line.TrimStart()).Where(line => line.StartsWith("findProject") || line.StartsWith("project"));
    }

    /// <summary>
    /// includeFlat lines also start with "include", so they pass this check.
    /// </summary>
    private static bool IsModuleToInclude(string value) => !value.StartsWith("includeBuild") && value.StartsWith("include");

    private async Task AddModule(string projectDirectory, string basePath,
        IEnumerable<string> settingsFileContent, string moduleName, IDictionary<string, string> modules, ExecutionEnvironment executionEnvironment, bool useWrapper)
    {
        if (!UseModule(moduleName))
        {
            modules[moduleName] = string.Empty;
        }

        _logger.Debug($"ModuleName: {moduleName}");
        // buildFileName is relative to projectDirectory and is stored in that form once the file
        // is confirmed to exist.
        var buildFileName = await GetBuildFile(settingsFileContent, projectDirectory, basePath, moduleName, executionEnvironment, useWrapper);

        string buildFilePath = _fileSystem.Path.Combine(projectDirectory, buildFileName);

        if (_fileSystem.File.Exists(buildFilePath))
        {
            modules[moduleName] = buildFileName;
        }
        else
        {
            _logger.Warning($"Could not find build file for: {moduleName} path: {buildFilePath}");
        }
    }

    private async Task<string> GetBuildFile(IEnumerable<string> settingsContent,
        string projectPath,
        string basePath,
        string module,
        ExecutionEnvironment executionEnvironment,
        bool useWrapper)
    {
        // A module known by an alias is mapped back to its project path first, so the directory
        // lookup below uses real folder names.
        module = GetRealModuleName(module, settingsContent);
        _logger.Debug($"RealModuleName: {module}");
        var includeFlatModuleRegex =
            string.Format(RegexIncludeFlatModule, Regex.Escape(module));
        var validationRegex = new Regex(includeFlatModuleRegex, RegexOptions.Compiled);

        var isFlatModule =
            settingsContent.Any(s => validationRegex.IsMatch(s));

        var buildFiles = new List<string>
        {
            "build.gradle",
            "build.gradle.kts"
        };

        foreach (var buildFileName in buildFiles)
        {
            // A flat module lives beside basePath rather than under it. Example: basePath
            // "proj/app" with module "libs:core" probes "proj/libs/core/build.gradle" if flat, and
            // "proj/app/libs/core/build.gradle" otherwise.
            var buildFileParts = !isFlatModule ? new List<string> {basePath} : new List<string> {_fileSystem.Path.GetDirectoryName(basePath)!};
            buildFileParts.AddRange(module.Split(':'));
            buildFileParts.Add(buildFileName);

            var relativePath = _fileSystem.Path.Combine(buildFileParts.ToArray());
            
            var path = _fileSystem.Path.Combine(projectPath, relativePath);
            
            // build.gradle is tried before build.gradle.kts, and the first file found wins.
            if (_fileSystem.File.Exists(path))
            {
                _logger.Debug($"{path} exists");
                return relativePath;
            }
        }

        _logger.Debug($"Trying to find custom build file for {module}");
        var realBuildFile = await GetCustomBuildFile( projectPath, basePath, module, settingsContent, isFlatModule, useWrapper, executionEnvironment);
        
        _logger.Debug($"Custom build file: {realBuildFile}");
        return realBuildFile;
    }
    
    private string GetRealModuleName(string module, IEnumerable<string> settingsContent)
    {
        var findProjectLines = GetFindProjectLines(settingsContent);
        // Only the last segment is matched against .name aliases. For "libs:core-lib", the line
        // project(':libs:core').name = 'core-lib' turns the module into "libs:core".
        var moduleNameProvidedByUser = module.Split(':').Last();
        var modulePathExtractorByAliasRegex =
            string.Format(RegexModulePathExtractorByAliasTemplate, Regex.Escape(moduleNameProvidedByUser));
        var regexModuleAliasExtractor =
            new Regex(modulePathExtractorByAliasRegex, RegexOptions.IgnoreCase);
        var matcher = findProjectLines
            .Select(line => regexModuleAliasExtractor.Match(line))
            .FirstOrDefault(m => m.Success);
        // With no matching alias line, the module name is returned unchanged.
        if (matcher is {Success: true})
        {
            module = matcher.Groups["path"].Value;
            _logger.Debug($"ModulePathExtractorByAlias: {module}");
        }

        return module;
    }

    private async Task<string> GetCustomBuildFile(string projectPath,
        string basePath, string module, IEnumerable<string> settingsContent, bool isFlatModule, bool useWrapper, ExecutionEnvironment executionEnvironment)
    {
        // A custom name from the settings text takes priority. The Gradle service is asked only
        // when that name is blank.
        var buildFileName =
            _settingsFileReader.GetModuleCustomBuildFileName(settingsContent, module);

        if (string.IsNullOrWhiteSpace(buildFileName))
        {
            var projectDirectory = _fileSystem.Path.Combine(projectPath, basePath);
            buildFileName =
                await _gradleService.GetBuildFile(projectDirectory, projectPath, module, executionEnvironment,
                    useWrapper);
            // A name returned by the Gradle service is used as-is and not combined with basePath
            // or the module segments.
            if (!string.IsNullOrWhiteSpace(buildFileName))
            {
                return buildFileName;
            }
        }

        // The custom file name is placed in the module's directory, using the same flat or nested
        // layout as GetBuildFile.
        var buildFileParts = !isFlatModule ? new List<string> {basePath} : new List<string> {_fileSystem.Path.GetDirectoryName(basePath)!};
        buildFileParts.AddRange(module.Split(':'));
        buildFileParts.Add(buildFileName);

        return _fileSystem.Path.Combine(buildFileParts.ToArray());
    }
}
