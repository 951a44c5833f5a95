/*
 * Declares the command-line options that every inheriting verb shares. CommandLineParser fills the
 * properties, and HandleCommonParsedFlags then merges them with the loaded configuration.
 */
using CommandLine;
using Serilog.Events;

namespace ScaResolver.CommandLineArgs
{
    public class CommonCommandLineFlags
    {
        [Option('n', "project-name", HelpText = "Name of the project to use (if the project doesn't exist, it will be created)")]
        public string ProjectName { get; set; }

        /// <summary>
        /// When the option is left out this is Verbose, the enum's zero value. The merge treats
        /// Verbose as unset, so passing Verbose explicitly also yields the configured level.
        /// </summary>
        [Option("log-level", HelpText = "Logging level")]
        public LogEventLevel LogLevel { get; set; }

        [Option('q', "quiet", HelpText = "If set, logs will not be written to stdout")]
        public bool IsQuiet { get; set; }

        [Option('c', "config-path", HelpText = "Configuration file location")]
        public string ConfigFileLocation { get; set; }

        /// <summary>
        /// Only true has an effect; false, the default, lets the configured value decide.
        /// </summary>
        [Option("bypass-exitcode", HelpText = "If set, exit code will be overridden to be 0 and make ci/cd pipelines to pass", Default = false)]
        public bool BypassExitCode { get; set; }
    }
}
