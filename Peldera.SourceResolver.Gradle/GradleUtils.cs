/*
 * Chooses the Gradle launcher command and reads a major Java version from a command's error
 * output. Both helpers are stateless, and the shared regex is compiled once, on first use.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;

namespace Peldera.SourceResolver.Gradle;

public static class GradleUtils
{
    /// <summary>
    /// Matches a line whose version follows a word ending in "version", or follows a leading
    /// "openjdk", with optional matching quotes around it.
    /// </summary>
    private static readonly Lazy<Regex> LazyJavaVersionRegex = new(() => new Regex(
        "(.+ version|^(?i:openjdk)) (?<quote>\"|)(?<Version>\\d+)(\\.(?<SecondaryVersion>\\d+)\\..+)?\\k<quote>(?=\\s|$)",
        RegexOptions.Compiled
    ));
    
    public static string? GetGradleExecutionModule(bool useWrapper)
    {
        var gradleExecCommand = useWrapper ? "./gradlew" : "gradle";

        if (useWrapper && OperatingSystem.IsWindows())
        {
            gradleExecCommand = "gradlew.bat";
        }

        return gradleExecCommand;
    }

    public static int ParseJavaVersion(CommandResult result)
    {
        // Takes the first line of the error text that matches; if no line matches,
        // PrerequisiteException is thrown.
        var versionMatch = result.Error.Split(Environment.NewLine)
            .Select(line => LazyJavaVersionRegex.Value.Match(line))
            .FirstOrDefault(item => item.Success);
        if (versionMatch?.Success != true || !versionMatch.Groups["Version"].Success)
        {
            throw new PrerequisiteException("Could not evaluate the Java version from output: " + result.Error, ResolvingModuleType.Dependencies);
        }
        var version = int.Parse(versionMatch.Groups["Version"].Value);
                    
        // Handles old-style versions: "1.8.0_292" gives Version 1 and SecondaryVersion 8, so 8 is
        // returned, while "17.0.1" returns 17.
        if (version is 1 && !String.IsNullOrEmpty(versionMatch.Groups["SecondaryVersion"].Value))
        {
            version = int.Parse(versionMatch.Groups["SecondaryVersion"].Value);
        }

        return version;
    }
}
