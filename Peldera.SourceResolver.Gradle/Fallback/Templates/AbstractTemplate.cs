/*
 * Rewrites Gradle build files into fallback versions built from an embedded template. The working
 * directory's build.gradle is regenerated from the content passed in, under the name "main", and
 * then each module's manifest file is read from the project directory and regenerated in place.
 * For each file, ParseGradleFile strips braces from `${...}` references, parses the text into a
 * node tree and sorts the root's children into buildscript content, dependencies, ext and def
 * variables, apply-plugin lines and plugins blocks, while loading the template text.
 * GenerateFallbackTemplate then puts these lists into the template's @-placeholders, blanks any
 * inner placeholders left over, and overwrites the build file. Subclasses pick the template
 * through TemplateName and may replace variable parsing or the whole generation step.
 */
using System.IO.Abstractions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Gradle.Fallback.Models;
using Peldera.SourceResolver.Gradle.Fallback.Parser;
using Peldera.SourceResolver.Gradle.Models;
using Peldera.SourceResolver.Infrastructure.EmbeddedResources;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;

namespace Peldera.SourceResolver.Gradle.Fallback.Templates;

public abstract class AbstractTemplate : IFallbackTemplate
{
    
    private readonly IGradleParserService _parserService;
    private readonly IDependenciesCleaner _dependenciesCleaner;
    private readonly IFileSystem _fileSystem;
    private readonly IExtendedLogger _logger;
    
    /// <summary>
    /// Taken once at construction; every file read and write uses its
    /// ScanCombinedCancellationToken.
    /// </summary>
    private readonly CancellationTokenContext _cancellationToken;
    
    /// <summary>
    /// Embedded resource name of the template. An empty or whitespace name makes
    /// ReadFallbackTemplate return an empty string, so the base generation step would write an
    /// empty file.
    /// </summary>
    protected abstract string TemplateName { get; }
    
    protected AbstractTemplate(IGradleParserService parserService,
                               IDependenciesCleaner dependenciesCleaner,
                               IFileSystem fileSystem,
                               ICancellationTokenProvider cancellationTokenProvider, IExtendedLogger logger)
    {
        _parserService = parserService;
        _dependenciesCleaner = dependenciesCleaner;
        _fileSystem = fileSystem;
        _logger = logger;
        _cancellationToken = cancellationTokenProvider.GetScanCancellationToken();
    }
    
    /// <summary>
    /// The root file is written under workingDirectory from the given content, while modules are
    /// resolved against projectDirectory and read from disk. Files are processed one after another,
    /// so a failing read or write stops the remaining modules.
    /// </summary>
    public async Task ApplyTemplate(string projectDirectory,
                                    string workingDirectory,
                                    string fileContent,
                                    IEnumerable<GradleModule> modules)
    {
        string buildFile = _fileSystem.Path.Combine(workingDirectory, "build.gradle");
        await GenerateFallbackTemplate(buildFile, fileContent, "main");

        foreach (GradleModule module in modules)
        {
            buildFile = _fileSystem.Path.Combine(projectDirectory, module.ManifestFile);
            // Lines are rejoined with '\n', so the parser always sees '\n' line endings whatever
            // the file used.
            fileContent = await GetFileContent(buildFile);
            await GenerateFallbackTemplate(buildFile, fileContent, module.Name);
        }
    }
    
    /// <summary>
    /// Ext entries are listed before def entries and TryAdd keeps the first key, so ext wins on a
    /// duplicate name. Only entries with exactly one '=' are kept: block lines ending in "{" or "}"
    /// are skipped, and so is "a = b == c", which splits into four parts. Example: `    def ver =
    /// "1.2"` splits into "    def ver " and ` "1.2"`; "def " is removed, giving key "ver" and
    /// value 1.2 with the quotes stripped.
    /// </summary>
    protected virtual Dictionary<string, string> GenerateVariablesPairs(IEnumerable<string> extVars,
                                                                        IEnumerable<string> defVars)
    {
        Dictionary<string, string> variables = new();
        List<string> unitedList = new();
        unitedList.AddRange(extVars);
        unitedList.AddRange(defVars);
        
        foreach (string variable in unitedList)
        {
            string[] parts = variable.Split('=');

            if (parts.Length != 2)
            {
                continue;
            }
            
            // The check runs on the trimmed name, so indentation does not matter; Replace removes
            // every "def " in the name part.
            if (parts[0].Trim().Contains("def "))
            {
                parts[0] = parts[0].Replace("def ", string.Empty);
            }
            
            variables.TryAdd(parts[0].Trim(), parts[1].Trim().Replace("\"", ""));
        }

        return variables;
    }
    
    private async Task<string> GetFileContent(string buildFile)
    {
        string[] lines = await _fileSystem.File.ReadAllLinesAsync(buildFile, _cancellationToken.ScanCombinedCancellationToken);
        return string.Join('\n', lines);
    }

    protected virtual async Task GenerateFallbackTemplate(string buildFile,
                                                          string fileContent,
                                                          string moduleName)
    {
        (List<string> extVars, 
            List<string> defVars, 
            Dictionary<string, string> variables, 
            List<string> applyPlugins, 
            List<string> corePlugins, 
            string newFileContent, 
            List<string> dependencies) = await ParseGradleFile(fileContent);

        // Inner placeholders were already filled while parsing if a buildscript block was found,
        // so only root placeholders are left to fill here.
        newFileContent = ReplaceRootPlaceholders(applyPlugins, 
                                                 corePlugins, 
                                                 dependencies, 
                                                 defVars, 
                                                 extVars, 
                                                 newFileContent);

        // Clears inner placeholders that are still present because the file had no buildscript
        // block.
        newFileContent = RemoveInnerPlaceHolders(newFileContent);

        await _fileSystem.File.WriteAllTextAsync(buildFile, newFileContent, _cancellationToken.ScanCombinedCancellationToken);
    }
    
    /// <summary>
    /// Returns the raw lists for subclasses. The returned dependencies are already filtered against
    /// the merged variables.
    /// </summary>
    protected async Task<(List<string> extVars, 
                  List<string> defVars, 
                  Dictionary<string, string> variables, 
                  List<string> applyPlugins, 
                  List<string> corePlugins, 
                  string newFileContent, 
                  List<string> dependencies)> ParseGradleFile(string fileContent)
    {
        // Braces are stripped from `${name}` before parsing, so the later checks only see the
        // `$name` form.
        fileContent = _dependenciesCleaner.CleanBrackets(fileContent);
        GradleNode rootNode = _parserService.Parse(fileContent);

        List<string> dependencies = new();
        List<string> extVars = new();
        List<string> defVars = new();
        List<string> applyPlugins = new();
        List<string> corePlugins = new();
        // The template is loaded before the loop because ExtractBuildScript writes into it while
        // the root's children are being visited.
        string newFileContent = await ReadFallbackTemplate();
        Dictionary<string, string> variables = new();
        
        // Only direct children of the root are examined. "buildscript" and "dependencies" must
        // match exactly, while any other name containing "ext" anywhere is read as an ext block.
        foreach (GradleNode node in rootNode.Children)
        {
            switch (node.Name)
            {
                case "buildscript":
                    (newFileContent, variables) = ExtractBuildScript(node, newFileContent);
                    continue;
                case "dependencies":
                    ExtractDependencies(node, dependencies);
                    continue;
                default:
                    if (node.Name.Contains("ext"))
                    {
                        ExtractExtVariables(node, extVars);
                        continue;
                    }
                    break;
            }

            // The checks run in this order, so a name containing both "def" and "plugins" counts
            // as a def. Names that match none of the checks are dropped.
            if (node.Name.Contains("def"))
            {
                defVars.Add(node.Name);
            }
            else if (node.Name.Contains("apply plugin:"))
            {
                applyPlugins.Add(node.Name);
            }
            else if (node.Name.Contains("plugins"))
            {
                ExtractPlugins(node, corePlugins);
            }
        }

        // Root-level ext and def values are merged into the buildscript variables; on a clash the
        // buildscript value is kept and a warning is logged.
        foreach ((string key, string value) in GenerateVariablesPairs(extVars, defVars))
        {
            if (variables.ContainsKey(key))
            {
                _logger.Warning($"Variable: {key} already exists, will skip the addition");
                continue;
            }

            variables.Add(key, value);
        }

        // Drops dependency lines that reference undefined variables. The "    " prefix matches the
        // root-level closing "}" lines, so a whole skipped block is removed.
        List<string> innerDependencies = _dependenciesCleaner
                                        .RemoveDependenciesWithUndefinedVariables(dependencies, variables, "    ")
                                        .ToList();

        return (extVars, 
            defVars, 
            variables, 
            applyPlugins, 
            corePlugins, 
            newFileContent, 
            innerDependencies);
    }
    
    /// <summary>
    /// Opens the embedded resource named by TemplateName and reads all of it as text.
    /// </summary>
    private async Task<string> ReadFallbackTemplate()
    {
        if (string.IsNullOrWhiteSpace(TemplateName))
        {
            return string.Empty;
        }

        await using Stream resourceStream =
            new EmbeddedResourceKey<INamespaceProvider>(TemplateName)
                .OpenResourceStream();
        
        using StreamReader reader = new(resourceStream);
        return await reader.ReadToEndAsync();
    }
    
    private (string newFileContent, Dictionary<string, string> variables) ExtractBuildScript(GradleNode node,
                                                                      string newFileContent)
    {
        List<string> dependencies = [];
        List<string> extVars = [];
        List<string> defVars = [];

        foreach (GradleNode child in node.Children)
        {
            if (child.Name == "dependencies")
            {
                ExtractDependencies(child, dependencies, "        ");
            }
            else if (child.Name.Contains("ext"))
            {
                ExtractExtVariables(child, extVars, "        ");
            }
            else if (child.Name.Contains("def"))
            {
                // Def lines are node names with no indentation, so the prefix is added here; the
                // other lists get theirs from the extract helpers.
                defVars.Add("    " + child.Name);
            }
        }

        Dictionary<string, string> variables = GenerateVariablesPairs(extVars, defVars);
        List<string> innerDependencies = _dependenciesCleaner
                                        .RemoveDependenciesWithUndefinedVariables(dependencies, variables, "        ")
                                        .ToList();

        newFileContent = ReplaceInnerPlaceholders(innerDependencies, defVars, extVars, newFileContent);

        return (newFileContent, variables);
    }

    /// <summary>
    /// Flattens a node tree into indented lines. A child with children becomes "name{", then its
    /// children four spaces deeper, then "}" at the child's own indentation. Example with prefix "
    /// ": a node with one child gives "    impl('g:a:1'){", "        exclude ...", "    }".
    /// DependenciesCleaner and MavenTemplate.GetExclusions rely on this closing-line form.
    /// </summary>
    private static void ExtractDependencies(GradleNode node,
                                            ICollection<string> dependencies,
                                            string prefix = "    ")
    {
        foreach (GradleNode child in node.Children)
        {
            if (child.Children.Any())
            {
                dependencies.Add(prefix + child.Name + "{");
                ExtractDependencies(child, dependencies, "    " + prefix);
                dependencies.Add(prefix + "}");
            }
            else
            {
                dependencies.Add(prefix + child.Name);
            }
        }
    }

    /// <summary>
    /// A leaf such as `ext.foo = 1` becomes "    foo = 1" with "ext." removed. A block's children
    /// are flattened the same way as dependencies.
    /// </summary>
    private static void ExtractExtVariables(GradleNode node,
                                            ICollection<string> extVars,
                                            string prefix = "    ")
    {
        if (node.Children.Count == 0)
        {
            string exv = node.Name.Replace("ext.", string.Empty);
            extVars.Add(prefix + exv);
            return;
        }

        foreach (GradleNode child in node.Children)
        {
            if (child.Children.Any())
            {
                extVars.Add(prefix + child.Name + "{");
                ExtractExtVariables(child, extVars, "    " + prefix);
                extVars.Add(prefix + "}");
            }
            else
            {
                extVars.Add(prefix + child.Name);
            }
        }
    }

    /// <summary>
    /// Flattens plugins blocks the same way as dependencies.
    /// </summary>
    private static void ExtractPlugins(GradleNode node, 
                                       ICollection<string> plugins,
                                       string prefix = "    ")
    {
        foreach (GradleNode child in node.Children)
        {
            if (child.Children.Any())
            {
                plugins.Add(prefix + child.Name + "{");
                ExtractPlugins(child, plugins, "    " + prefix);
                plugins.Add(prefix + "}");
            }
            else
            {
                plugins.Add(prefix + child.Name);
            }
        }
    }

    /// <summary>
    /// Joins the lines with '\n' and replaces every occurrence of the placeholder; an empty list
    /// simply removes it.
    /// </summary>
    private static string Replace(string content, string oldValue, IEnumerable<string> stringsList)
    {
        return content.Replace(oldValue, string.Join('\n', stringsList));
    } 
    
    /// <summary>
    /// Fills the five root-level placeholders of the template.
    /// </summary>
    private static string ReplaceRootPlaceholders(IEnumerable<string> applyPlugins, 
                                          IEnumerable<string> corePlugins, 
                                          IEnumerable<string> dependencies, 
                                          IEnumerable<string> defVars, 
                                          IEnumerable<string> extVars, 
                                          string newFileContent)
    {
        newFileContent = Replace(newFileContent,"@applyPlugin", applyPlugins);
        newFileContent = Replace(newFileContent,"@plugins", corePlugins);
        newFileContent = Replace(newFileContent,"@dependencies", dependencies);
        newFileContent = Replace(newFileContent,"@definitions", defVars);
        newFileContent = Replace(newFileContent,"@variables", extVars);
        return newFileContent;
    }
    
    private static string ReplaceInnerPlaceholders(IEnumerable<string> innerDependencies, 
                                                   IEnumerable<string> innerDefVars, 
                                                   IEnumerable<string> innerExtVars, 
                                                   string newFileContent)
    {
        newFileContent = Replace(newFileContent, "@innerDependencies", innerDependencies);
        newFileContent = Replace(newFileContent, "@innerDefinitions", innerDefVars);
        newFileContent = Replace(newFileContent, "@innerVariables", innerExtVars);
        return newFileContent;
    }
    
    private static string RemoveInnerPlaceHolders(string newFileContent)
    {
        newFileContent = newFileContent.Replace("@innerDependencies", string.Empty);
        newFileContent = newFileContent.Replace("@innerDefinitions", string.Empty);
        newFileContent = newFileContent.Replace("@innerVariables", string.Empty);
        return newFileContent;
    }
}
