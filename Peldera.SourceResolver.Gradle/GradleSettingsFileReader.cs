/*
 * Reads a Gradle settings script, strips its comments through the comments preprocessor, and
 * returns the non-blank lines. GetModuleCustomBuildFileName then searches such lines for a
 * module's custom build file name.
 */
using System.IO.Abstractions;
using System.Text.RegularExpressions;
using Autofac.Features.Indexed;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Gradle.PreProcessors;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;

namespace Peldera.SourceResolver.Gradle;

public sealed class GradleSettingsFileReader: IGradleSettingsFileReader
{
    private readonly IFileSystem _fileSystem;
    private readonly IExtendedLogger _logger;
    private readonly IPreProcessor _commentsPreprocessor;
    private readonly CancellationTokenContext _cancellationToken;

    public GradleSettingsFileReader(IFileSystem fileSystem,
                                    IIndex<string, IPreProcessor> preProcessors,
                                    IExtendedLogger logger,
                                    ICancellationTokenProvider cancellationTokenProvider)
    {
        _fileSystem = fileSystem;
        _logger = logger;
        // The comments preprocessor is taken from the keyed index under the CommentsPreProcessor
        // name.
        _commentsPreprocessor = preProcessors[nameof(PreProcessorType.CommentsPreProcessor)];
        _cancellationToken = cancellationTokenProvider.GetScanCancellationToken();
    }

    public async Task<IEnumerable<string>> ReadSettingsFileContent(string path)
    {
        // A missing file yields an empty list rather than an error.
        if (_fileSystem.File.Exists(path))
        {
            var content = await _fileSystem.ReadFileAsync(path, _logger, _cancellationToken.ScanCombinedCancellationToken);
            content = _commentsPreprocessor.PreProcess(content);
            // Splitting on '\n' leaves '\r' at line ends in CRLF files. Lines that are blank after
            // trimming are dropped, but the kept lines are returned untrimmed.
            return content.Split('\n').Where(l => !string.IsNullOrEmpty(l.Trim()));
        }

        return new List<string>();
    }

    public string GetModuleCustomBuildFileName(IEnumerable<string> settingsFileContent, string moduleName)
    {
        // Matches lines that quote the module name, with optional leading colons, and set
        // ".buildFileName". For example, project(':app').buildFileName = 'app.gradle' with
        // moduleName "app" gives "app.gradle": the text after the last '=' is taken, quotes become
        // spaces, and the result is trimmed. No match gives an empty string.
        var customBuildFileNameInformation = settingsFileContent
            .Where(line => Regex.IsMatch(line, "[\"']:*" + Regex.Escape(moduleName) + "[\"']") && line.Contains(".buildFileName"))
            .Select(line => line.Split("=").LastOrDefault())
            .FirstOrDefault();
        return customBuildFileNameInformation?.Replace('\'', ' ')?.Replace('"', ' ')?.Trim() ?? string.Empty;
    }
}
