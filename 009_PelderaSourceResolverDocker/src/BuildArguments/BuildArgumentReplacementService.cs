/*
 * Replaces $NAME and ${NAME} placeholders in an image name with build-argument values that apply
 * to the image's path. CollectScanArguments has to run first so the shared argument store is
 * filled. ReplaceImageName then asks that store for the merged arguments of the given path and
 * rebuilds the string one match at a time. A placeholder with no known value is left as written.
 */
using System.Text;
using System.Text.RegularExpressions;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.Docker.BuildArguments;

public sealed class BuildArgumentReplacementService : IBuildArgumentReplacementService
{
    /// <summary>
    /// Either a braced form, where the label is everything up to the closing brace, or a bare form,
    /// where the label is a run of word characters; both capture into the same label group, so
    /// "${TAG}" and "$TAG-x" both give TAG.
    /// </summary>
    private const string ReplacementPattern = @"\$({(?<label>[^}]+)}|(?<label>\w+))";
    private readonly Regex _placeholder;
    private readonly IProjectContext _projectContext;
    private readonly IBuildArguments _buildArguments;
    
    public BuildArgumentReplacementService(IBuildArguments buildArguments, IProjectContextProvider contextProvider)
    {
        _placeholder = new Regex(ReplacementPattern, RegexOptions.Compiled);
        _buildArguments = buildArguments;
        // The context is read once here; its project path is the base folder every later
        // collection uses.
        _projectContext = contextProvider.GetProjectContext();
    }

    public void CollectScanArguments(ResolveOptions options)
    {
        // Other option types collect nothing, so the store stays as it was.
        if (options is DockerResolveOptions dockerOptions)
        {
            _buildArguments.CollectArguments(_projectContext.ProjectPath, dockerOptions.SettingsFiles);
        }
    }


    public string ReplaceImageName(string imageName, string imagePath)
    {
        // Without any placeholder the input is returned unchanged and no argument lookup happens.
        if (!_placeholder.IsMatch(imageName))
        {
            return imageName;
        }

        var arguments = _buildArguments.GetBuildArguments(imagePath);
        var matches = _placeholder.Matches(imageName);
        var result = new StringBuilder();

        var start = 0;
        // Example: "repo:$TAG-slim" with TAG=1.0 appends "repo:", then "1.0", moves start to 9,
        // and the tail then adds "-slim", giving "repo:1.0-slim".
        foreach (Match match in matches)
        {
            if (match.Index > start)
            {
                result.Append(imageName.AsSpan(start, match.Index - start));
            }

            var variableName = match.Groups["label"].Value;
            // An unknown name appends the original match text, including the $ and any braces.
            result.Append(arguments.TryGetValue(variableName, out var variableValue)
                ? variableValue
                : imageName.AsSpan(match.Index, match.Length));

            start = match.Index + match.Length;
        }

        if (start < imageName.Length)
        {
            result.Append(imageName.AsSpan(start));
        }

        return result.ToString();
    }
}
