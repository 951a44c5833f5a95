/*
 * Defines the "offline" verb, which adds only a results path to the source-resolver options.
 * OfflineCommandLineExtensions later turns it into a file path.
 */
using CommandLine;

namespace ScaResolver.CommandLineArgs
{
    [Verb("offline", isDefault: false, HelpText = "Resolves the dependencies locally without using the cloud.")]
    public sealed class OfflineCommandLineFlags : SourceResolverCommandLineFlags
    {
        [Option('r', "resolver-result-path", HelpText = "Path to directory/file to save ScaResolver results")]
        public string ResolverResultPath { get; set; }
    }
}
