/*
 * Writes a pom.xml beside each build file instead of a Gradle template. It reuses the base
 * ParseGradleFile to get the filtered dependency lines and variables, matches each line against
 * two Gradle dependency notations to read group, artifact and version, resolves `$name` versions
 * from the variables, and turns exclude lines inside a dependency block into exclusions. The
 * result is serialized as a MavenProject, and the build file itself is not rewritten.
 */
using System.IO.Abstractions;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Gradle.Fallback.Parser;
using Peldera.SourceResolver.Gradle.Fallback.Templates.FallbackToMaven.Dtos;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;

namespace Peldera.SourceResolver.Gradle.Fallback.Templates.FallbackToMaven;

public sealed class MavenTemplate : AbstractTemplate
{
    /// <summary>
    /// Kept separately because the base class's fields of the same names are private.
    /// </summary>
    private readonly IFileSystem _fileSystem;
    private readonly IExtendedLogger _logger;
        
    private readonly CancellationTokenContext _cancellationToken;
    
    /// <summary>
    /// Tried in order, multi-argument first, and the first match wins.
    /// </summary>
    private readonly List<Regex> _includeDependencyPatterns;
    private readonly List<Regex> _excludeDependencyPatterns;
    
    // anything which starts with "group: 'slf4j', name: 'slf4j-simple'" or "group: 'slf4j', name: 'slf4j-simple', version: '2.0.9'"
    private const string IncludeDependencyPatternMultiArg = @"group\s*:\s*(?<del1>['""])(?<group>[a-zA-Z0-9$][a-zA-Z0-9${}.-]*)\k<del1>\s*,\s*name\s*:\s*(?<del2>['""])(?<artifact>[a-zA-Z0-9$][a-zA-Z0-9${}.-]*)\k<del2>(\s*,\s*version\s*:\s*(?<del3>['""])(?<version>[a-zA-Z0-9$][a-zA-Z0-9${}.-]*)\k<del3>)?";
    /// <summary>
    /// Quoted "group:artifact" with an optional ":version", using the same quote at both ends, e.g.
    /// 'com.x:lib:1.2'.
    /// </summary>
    private const string IncludeDependencyPatternSingleArg = @"(?<del>['""])(?<group>[a-zA-Z0-9$][a-zA-Z0-9${}.-]*):(?<artifact>[a-zA-Z0-9$][a-zA-Z0-9${}.-]*)(:(?<version>[a-zA-Z0-9$][a-zA-Z0-9${}.-]*))?\k<del>";

    /// <summary>
    /// Group then module, separated by ':' or '=', with at least one whitespace after the comma.
    /// </summary>
    private const string ExcludeDependencyPattern = @"group\s*[:=]\s*(?<del1>['""])(?<group>[a-zA-Z0-9$][a-zA-Z0-9${}.-]*)\k<del1>,\s+module\s*[:=]\s*(?<del2>['""])(?<artifact>[a-zA-Z0-9$][a-zA-Z0-9${}.-]*)\k<del2>";
        
    public MavenTemplate(IGradleParserService parserService, 
                         IDependenciesCleaner dependenciesCleaner,
                         IFileSystem fileSystem,
                         ICancellationTokenProvider cancellationTokenProvider,
                         IExtendedLogger logger) :
        base(parserService, dependenciesCleaner, fileSystem, cancellationTokenProvider, logger)
    {
        _fileSystem = fileSystem;
        _logger = logger;
        _cancellationToken = cancellationTokenProvider.GetScanCancellationToken();
        _includeDependencyPatterns = new List<Regex>
        {
            new(IncludeDependencyPatternMultiArg, RegexOptions.Compiled),
            new(IncludeDependencyPatternSingleArg, RegexOptions.Compiled)
        };
            
        _excludeDependencyPatterns = new List<Regex>
        {
            new(ExcludeDependencyPattern, RegexOptions.Compiled)
        };
    }
        
    /// <summary>
    /// Empty, so ParseGradleFile loads no template; the template text is never used here.
    /// </summary>
    protected override string TemplateName => string.Empty; 
        
    protected override async Task GenerateFallbackTemplate(string buildFile, string fileContent, string moduleName)
    {
        (_, _, Dictionary<string, string> variables, _, _, _, List<string> dependencies) = await ParseGradleFile(fileContent);
        IEnumerable<MavenDependency> mavenDependencies = ParseDependencies(dependencies, variables);

        // Colons become dashes, so ":app:core" gives the artifact ID "-app-core"; the root file
        // passes "main".
        MavenProject mavenProject = new(moduleName.Replace(":", "-"))
        {
            Dependencies = mavenDependencies.ToList()
        };

        XmlSerializer serializer = new(typeof(MavenProject));
        await using Utf8StringWriter stringWriter = new();
        await using XmlWriter writer = XmlWriter.Create(stringWriter, new XmlWriterSettings
                                                              {
                                                                  Async = true,
                                                                  Indent = true,
                                                                  Encoding = Encoding.UTF8,
                                                                  NewLineChars = "\n"
                                                              });

        serializer.Serialize(writer, mavenProject);
        string result = stringWriter.ToString();
        
        // If the directory cannot be determined, the file name alone is used.
        string newFileName = Path.Combine(_fileSystem.Path.GetDirectoryName(buildFile) ?? string.Empty, "pom.xml");
        await _fileSystem.WriteFileAsync(newFileName, result, _cancellationToken.ScanCombinedCancellationToken);
    }

    /// <summary>
    /// The index is passed by reference so GetExclusions can move past a block's inner lines. If a
    /// block-opening line matches no pattern, its inner lines and closing "}" are then examined as
    /// dependencies themselves and logged when they fail.
    /// </summary>
    private IEnumerable<MavenDependency> ParseDependencies(IReadOnlyList<string> dependencies, 
                                                           IReadOnlyDictionary<string, string> variables)
    {
        List<MavenDependency> mavenDependencies = new();

        for (int i = 0; i < dependencies.Count; i++)
        {
            string dependency = dependencies[i];
            bool parsed = false;

            foreach (Regex regexPattern in _includeDependencyPatterns)
            {
                Match match = regexPattern.Match(dependency);

                if (!match.Success)
                {
                    continue;
                }

                string group = match.Groups["group"].Value;
                string artifact = match.Groups["artifact"].Value;
                string version = GetVersion(variables, match);

                MavenDependency mavenDependency = new(group, artifact, version);
                // Leaves i on the block's closing line, so the loop's increment moves past it.
                IEnumerable<MavenDependencyExclusion> exclusions = GetExclusions(dependencies, ref i);
                mavenDependency.AddExclusions(exclusions);
                    
                mavenDependencies.Add(mavenDependency);
                parsed = true;
                break;
            }

            if (!parsed)
            {
                _logger.Warning($"Failed to parse dependency: {dependency}");
            }
        }

        return mavenDependencies;
    }
        
    /// <summary>
    /// Only applies when the current line ends with "{". It walks forward until a line that trims
    /// to "}" or the end of the list, reading each line as an exclusion. Example: ["
    /// impl('g:a:1'){", "        exclude group: 'x', module: 'y'", "    }"] from index 0 gives x:y
    /// and ends at index 2.
    /// </summary>
    private IEnumerable<MavenDependencyExclusion> GetExclusions(IReadOnlyList<string> dependencies, ref int index)
    {
        List<MavenDependencyExclusion> exclusions = new();

        if (index >= dependencies.Count || !dependencies[index].Trim().EndsWith("{"))
        {
            return exclusions;
        }

        index++;
        // Treating the end of the list as "}" ends the walk.
        string exclusionLine = index < dependencies.Count ? dependencies[index] : "}";

        while (exclusionLine.Trim() != "}")
        {
            bool parsed = false;

            foreach (Regex regexPattern in _excludeDependencyPatterns)
            {
                Match match = regexPattern.Match(exclusionLine);

                if (!match.Success)
                {
                    continue;
                }
                    
                string group = match.Groups["group"].Value;
                string artifact = match.Groups["artifact"].Value;
                    
                exclusions.Add(new MavenDependencyExclusion(group, artifact));
                parsed = true;
                break;
            }

            if (!parsed)
            {
                _logger.Warning($"Failed to parse exclusion: {exclusionLine}");
            }

            exclusionLine = ++index < dependencies.Count ? dependencies[index] : "}";
        }

        return exclusions;
    }

    /// <summary>
    /// Returns an empty string when the match has no version, and a literal version unchanged. For
    /// `$ver` or `${ver}` it strips those characters and looks the name up, so ver = 1.2 gives
    /// "1.2". An unknown name returns the reference as written.
    /// </summary>
    private static string GetVersion(IReadOnlyDictionary<string, string> variables, Match variableMatch)
    {
        string version = variableMatch.Groups["version"].Value;
            
        if (!version.StartsWith("$"))
        {
            return version;
        }
            
        string dependencyVariableName = version.Trim('{','}', '$', ' ');
                
        if (variables.TryGetValue(dependencyVariableName, out string? variableValue))
        {
            // Double quotes were already removed when the variables were built, so only single
            // quotes are stripped here.
            version = variableValue.Trim('\'');
        }

        return version;
    }
}
