/*
 * Splits a map of Gradle module names to build-file paths into the modules to scan and the modules
 * left out, following the include and ignore lists in the scan arguments. ManageModules works in
 * one of two modes. With no include list, ignored names are moved out of the map. With an include
 * list, listed names are taken from the map or looked up through the Gradle service, and whatever
 * stays in the map is reported as removed. Both modes change the caller's dictionary in place.
 * Subclasses supply their own module discovery and ordering.
 */
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Gradle.Models;
using Peldera.SourceResolver.Gradle.Services;
using Peldera.SourceResolver.Infrastructure.Extensions;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

namespace Peldera.SourceResolver.Gradle.ProjectBuilder;

public abstract class BaseProjectBuilder : IProjectBuilder
{
    protected readonly IGradleService GradleService;
    private readonly IScanArguments _scanArguments;
    protected readonly IExtendedLogger Logger;

    public abstract int Order { get; }

    protected BaseProjectBuilder(IGradleService gradleService, IScanArgumentsProvider scanArgumentsProvider,
        IExtendedLogger logger)
    {
        GradleService = gradleService;
        // Fetched once here and reused by every method, so the include, ignore and exclude lists
        // are read from this one object.
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        Logger = logger;
    }
    
    public abstract Task<Maybe<GradleProject>> GetProjectModules(string projectDirectory,
        string basePath, string settingsPath, ExecutionEnvironment executionEnvironment, bool useWrapper = false);

    protected async Task<GradleProject> ManageModules(string projectDirectory, bool useWrapper,
        string workingDirectory,
        IDictionary<string, string> modules, ExecutionEnvironment executionEnvironment)
    {
        IDictionary<string, string> keptModules;
        IDictionary<string, string> removedModules;
        // The include list takes precedence, and the ignore list is consulted only when it is
        // empty. For example, modules {a,b,c} with include [a,d] gives kept {a, plus d if its
        // build file is found} and removed {b,c}.
        if(_scanArguments.GradleModulesToInclude.IsNullOrEmpty())
        {
            removedModules = RemoveUnwantedModules(_scanArguments, modules);
            // After RemoveUnwantedModules runs, this is the same dictionary with the ignored
            // entries already deleted.
            keptModules = modules;
        }
        else
        {
            keptModules = await KeepIncludedModules(projectDirectory, workingDirectory, useWrapper, modules, executionEnvironment);
            // KeepIncludedModules has already removed every included name found in the map, so
            // what is left here is the excluded set.
            removedModules = modules;
        }

        return new GradleProject(keptModules.Select(x => new GradleModule(x.Key, x.Value)), removedModules.Select(x => new GradleModule(x.Key, x.Value)));
    }

    /// <summary>
    /// Uses the same precedence as ManageModules. A non-empty include list alone decides; otherwise
    /// only names on the ignore list are rejected.
    /// </summary>
    protected bool UseModule(string module)
    {
        if(_scanArguments.GradleModulesToInclude.IsNullOrEmpty())
        {
            if(_scanArguments.GradleModulesToIgnore.IsNullOrEmpty())
            {
                return true;
            }
            else
            {
                if(_scanArguments.GradleModulesToIgnore.Contains(module)) 
                {
                    return false;
                }
                else 
                {
                    return true;
                }
            }
        }
        else
        {
            if(_scanArguments.GradleModulesToInclude.Contains(module)) 
            {
                return true;
            }
            else 
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Ignored names that are absent from the map are skipped silently. The value is read before
    /// Remove so it can be recorded in the removed set.
    /// </summary>
    private static IDictionary<string, string> RemoveUnwantedModules(IScanArguments scanArguments, IDictionary<string, string> modules)
    {
        Dictionary<string, string> removedModules = new Dictionary<string, string>();
        if(scanArguments.GradleModulesToIgnore.IsNullOrEmpty())
        {
            return removedModules;
        }

        foreach (var module in scanArguments.GradleModulesToIgnore)
        {
            if(modules.TryGetValue(module, out var value) && modules.Remove(module))
            {
                removedModules.Add(module, value);
            }
        }

        return removedModules;
    }

    private async Task<Dictionary<string, string>> KeepIncludedModules(string projectDirectory, string workingDirectory, bool useWrapper,
        IDictionary<string, string> modules, ExecutionEnvironment executionEnvironment)
    {
        Dictionary<string, string> includedModules = new Dictionary<string, string>();
        // A name listed twice is found in the map the first time and removed. The second time it
        // falls through to a build-file lookup, and TryAdd then rejects it with a warning.
        foreach (var module in _scanArguments.GradleModulesToInclude)
        {
            if(modules.TryGetValue(module, out var manifestValue))
            {
                includedModules.Add(module, manifestValue);
                modules.Remove(module);
            }
            else
            {
                // Included modules that the map does not know are looked up by running Gradle. A
                // module is added only if that lookup succeeds.
                await TryAddModuleManifestFile(projectDirectory, workingDirectory, useWrapper, module, includedModules, executionEnvironment);
            }
        }

        return includedModules;
    }

    /// <summary>
    /// A module is skipped with a log entry when no build file is returned, when an exclude pattern
    /// matches it, or when the name is already present.
    /// </summary>
    protected async Task TryAddModuleManifestFile(string projectDirectory, string workingDirectory, bool useWrapper,
        string moduleName, IDictionary<string, string> modules, ExecutionEnvironment executionEnvironment)
    {
        var manifestFile = await GradleService.GetBuildFile(workingDirectory, projectDirectory, moduleName,
            executionEnvironment, useWrapper);

        if (string.IsNullOrWhiteSpace(manifestFile))
        {
            Logger.Warning($"Skipping module: {moduleName}, could not find manifest file");
            return;
        }

        // Patterns are matched against the path returned by GetBuildFile, which has the project
        // directory stripped from it.
        if (_scanArguments.ExcludePatterns.Patterns.Any(pattern => pattern.IsMatch(manifestFile)))
        {
            Logger.Debug($"Skipping module: {moduleName}, found in excluded patterns");
            return;
        }

        if (!modules.TryAdd(moduleName, manifestFile))
        {
            Logger.Warning($"There is already a module with name: {moduleName}. Manifest file: {manifestFile} will not be added");
        }
    }
}
