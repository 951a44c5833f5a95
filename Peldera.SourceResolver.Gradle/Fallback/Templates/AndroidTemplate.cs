/*
 * Fallback template for Android builds. It uses the Android template resource and overrides
 * variable parsing so that values keep their quotes and names keep any "def " prefix; everything
 * else comes from the base class.
 */
using System.IO.Abstractions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Gradle.Fallback.Parser;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;

namespace Peldera.SourceResolver.Gradle.Fallback.Templates;

public sealed class AndroidTemplate : AbstractTemplate
{
    public AndroidTemplate(IGradleParserService parserService, 
                           IDependenciesCleaner dependenciesCleaner,
                           IFileSystem fileSystem,
                           ICancellationTokenProvider cancellationTokenProvider,
                           IExtendedLogger logger) : 
        base(parserService, dependenciesCleaner, fileSystem, cancellationTokenProvider, logger)
    {
    }
    
    protected override string TemplateName => "Resources.AndroidTemplate.gradle";
    
    /// <summary>
    /// Unlike the base, this keeps values exactly as written after trimming. Example: `def x = "1"`
    /// gives key "def x" and value "1" with the quotes included. As in the base, the first entry
    /// for a key wins, and only entries with exactly one '=' are kept.
    /// </summary>
    protected override Dictionary<string, string> GenerateVariablesPairs(IEnumerable<string> extVars, IEnumerable<string> defVars)
    {
        Dictionary<string, string> variables = new();
        List<string> unitedList = new();
        unitedList.AddRange(extVars);
        unitedList.AddRange(defVars);
        
        foreach (string variable in unitedList)
        {
            string[] parts = variable.Split('=');

            if (parts.Length == 2)
            {
                variables.TryAdd(parts[0].Trim(), parts[1].Trim());
            }
        }

        return variables;
    }
}
