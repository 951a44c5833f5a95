using System.Text.RegularExpressions;

namespace Peldera.SourceResolver.Gradle.PreProcessors;

public sealed class CommentsPreProcessor : IPreProcessor
{
    private const string CommentBlockRegex = @"(?<=\s|^)\/\*[\s\S]*?\*\/\s";
    private const string SingleLineCommentRegex = @"(?<=\s|^)\/\/.*";

    public string PreProcess(string fileContent)
    {
        fileContent = Regex.Replace(fileContent, CommentBlockRegex, string.Empty, RegexOptions.IgnoreCase | RegexOptions.Multiline);
        // Leaves the newline in place, as . never matches \n.
        return Regex.Replace(fileContent, SingleLineCommentRegex, string.Empty, RegexOptions.IgnoreCase | RegexOptions.Multiline);
    }
}
