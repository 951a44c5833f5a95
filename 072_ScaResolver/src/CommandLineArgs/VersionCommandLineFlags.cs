using CommandLine;

namespace ScaResolver.CommandLineArgs
{
    [Verb("version", isDefault: false, HelpText = "Display version information.", Hidden = true)]
    public sealed class VersionCommandLineFlags
    {
        // should not have any flags for this verb
    }
}
