/*
 * Declares the command line options every run shares: project name, logging, the configuration
 * file path, exit-code handling, proxies, and manifest and parameter behaviour. Nothing here reads
 * or validates them beyond what the parser does.
 */
using System.Collections.Generic;
using CommandLine;
using Serilog.Events;

namespace ScaResolver.CommandLineArgs.GeneralConfigurations
{
    public interface ICommonConfigurationFlags
    {
        [Option('n', "project-name", HelpText = "Name of the project to use (if the project doesn't exist, it will be created)")]
        string ProjectName { get; set; }

        [Option("logs-directory", HelpText = "Directory to write the logs to")]
        string LogsDirectory { get; set; }

        /// <summary>
        /// Parsed into a Serilog LogEventLevel, so the value must name one of that enum's levels,
        /// such as Debug or Warning.
        /// </summary>
        [Option("log-level", HelpText = "Logging level")]
        LogEventLevel LogLevel { get; set; }

        [Option('q', "quiet", HelpText = "If set, logs will not be written to stdout")]
        bool IsQuiet { get; set; }

        [Option('c', "config-path", HelpText = "Configuration file location")]
        string ConfigFileLocation { get; set; }

        [Option("bypass-exitcode", HelpText = "If set, exit code will be overridden to be 0 and make ci/cd pipelines to pass", Default = false)]
        bool BypassExitCode { get; set; }

        /// <summary>
        /// When the option is given, the parser requires one or two values. No Separator is set, so
        /// the values are separate arguments, as in "--proxies p1 p2".
        /// </summary>
        [Option("proxies", Required = false, Min = 1, Max = 2, HelpText = "Proxies to be used (at least 1 and no more than 2)")]
        ICollection<string> Proxies { get; set; }

        [Option("break-on-manifest-failure", HelpText = "If set, the scan fails when the dependencies of a manifest cannot be resolved")]
        bool BreakOnManifestFailure { get; set; }

        [Option("disable-parameter-sanitization", HelpText = "If set, the package managers parameters are not sanitized")]
        bool DisableParameterSanitization { get; set; }
    }
}
