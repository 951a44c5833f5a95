/*
 * Turns command-line arguments into a ScaResolverConfiguration. Arguments are first normalized by
 * the arguments processor, then parsed into one of four verb flag types. The online, offline and
 * upload verbs each get a base configuration from GetConfiguration, and the flags object then
 * applies its values on top. The version verb and help or version requests print text and end the
 * process with exit code 0, while any other parse error becomes an ArgumentException that carries
 * the generated help text. The validity and support flags are read straight from the configuration
 * loader, so they reflect its state after its most recent load.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using CommandLine;
using CommandLine.Text;
using Peldera.Infra;
using ScaResolver.CommandLineArgs.GeneralConfigurations;
using ScaResolver.Verbs;
using ScaResolver.Verbs.Offline;
using ScaResolver.Verbs.Online;
using ScaResolver.Verbs.Upload;
using ScaResolver.Versioning;
using YamlDotNet.Core;

namespace ScaResolver.Configuration
{
    public class CliConfigurationProvider(IConfigurationLoader configurationLoader, ICommandLineArgumentsProcessor commandLineArgumentsProcessor, IScaResolverVersionInfoProvider scaResolverVersionInfoProvider)
    {
        private readonly IConfigurationLoader _configurationLoader = configurationLoader;
        private readonly ICommandLineArgumentsProcessor _commandLineArgumentsProcessor = commandLineArgumentsProcessor;
        private readonly IScaResolverVersionInfoProvider _scaResolverVersionInfoProvider = scaResolverVersionInfoProvider;

        /// <summary>
        /// File name looked up beside the running executable when no usable configuration is passed
        /// in or named by the flags. It is also shown in the help heading.
        /// </summary>
        public const string ConfigurationFile = "Configuration.yml";

        public bool IsConfigurationValid => _configurationLoader.IsConfigurationValid;
        public bool IsConfigurationSupported => _configurationLoader.IsConfigurationSupported;

        /// <summary>
        /// A configuration passed in by the caller skips file loading entirely. The version verb
        /// and help requests exit the process, so nothing is returned for them. The empty
        /// configuration created below is only the fallback value for when no WithParsed handler
        /// replaces it.
        /// </summary>
        public ScaResolverConfiguration GenerateExecutionOptions(IEnumerable<string> args, IScaResolverConfiguration configuration = null)
        {
            try
            {
                var parsedResult = GetParsedArgs(args);
                var parsed = new ScaResolverConfiguration();

                parsedResult
                    .WithParsed<OnlineConfigurationFlags>(flags => { parsed = OnlineCommandLineFlagsHandler(configuration, flags); })
                    .WithParsed<OfflineConfigurationFlags>(flags => { parsed = OfflineCommandLineFlagsHandler(configuration, flags); })
                    .WithParsed<UploadConfigurationFlags>(flags => { parsed = UploadCommandLineFlagsHandler(configuration, flags); })
                    .WithParsed<VersionConfigurationFlags>(HandleVersion)
                    .WithNotParsed(errors => HandleHelpAndVersionOutput(errors, parsedResult));

                return parsed;
            }
            catch (TargetInvocationException ex)
            {
                // This will throw the internal exception when we try to validate arguments
                throw ex.InnerException;
            }
        }

        private ScaResolverConfiguration OnlineCommandLineFlagsHandler(IScaResolverConfiguration configuration, OnlineConfigurationFlags flags)
        {
            return flags.HandleConfigurationFlags(GetConfiguration(configuration, flags));
        }

        private ScaResolverConfiguration OfflineCommandLineFlagsHandler(IScaResolverConfiguration configuration, OfflineConfigurationFlags flags)
        {
            return flags.HandleConfigurationFlags(GetConfiguration(configuration, flags));
        }

        private ScaResolverConfiguration UploadCommandLineFlagsHandler(IScaResolverConfiguration configuration, UploadConfigurationFlags flags)
        {
            return flags.HandleConfigurationFlags(GetConfiguration(configuration, flags));
        }

        /// <summary>
        /// Picks the base configuration in priority order: the object passed in, then the file
        /// named by the flags, then Configuration.yml in the executable's folder, then an empty
        /// configuration. For example, if the named file cannot be read, the loader returns null
        /// and the default file is tried. A named file with a non-YAML extension instead yields a
        /// non-null empty configuration, which is filled with defaults and used.
        /// </summary>
        private IScaResolverConfiguration GetConfiguration(IScaResolverConfiguration configuration, ICommonConfigurationFlags flags)
        {
            try
            {
                if (configuration != null)
                    return configuration;

                if (!flags.ConfigFileLocation.IsNullOrEmpty())
                {
                    var config = _configurationLoader.LoadConfiguration(flags.ConfigFileLocation);
                    if (config != null)
                    {
                        _configurationLoader.SetPropertiesDefaultValues(config);
                        return config;
                    }
                }

                // MainModule can be null, in which case the path reduces to the bare file name and
                // is resolved against the current directory.
                var configurationFilePath = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule?.FileName) ?? string.Empty, ConfigurationFile);
                var loadedConfigurationFile = _configurationLoader.LoadConfiguration(configurationFilePath);
                var loadedConfiguration = loadedConfigurationFile ?? new ScaResolverConfiguration();
                _configurationLoader.SetPropertiesDefaultValues(loadedConfiguration);
                return loadedConfiguration;
            }
            catch (YamlException ex)
            {
                // A YAML syntax error does not stop execution. A defaulted configuration is
                // returned with the parse message stored in Errors for the caller to report.
                var defaultConfig = new ScaResolverConfiguration();
                _configurationLoader.SetPropertiesDefaultValues(defaultConfig);
                defaultConfig.Errors = ex.Message;
                return defaultConfig;
            }
        }

        private ParserResult<object> GetParsedArgs(IEnumerable<string> args)
        {
            // Arguments pass through the processor before parsing, so underscore names and '='
            // forms are normalized. EnableDashDash makes tokens after "--" plain values, and
            // turning AutoVersion off leaves version output to HandleVersion.
            var parser = new CommandLine.Parser(settings =>
            {
                settings.AutoHelp = true;
                settings.AutoVersion = false;
                settings.CaseInsensitiveEnumValues = true;
                settings.EnableDashDash = true;
            });
            var processedArgs = _commandLineArgumentsProcessor.Process(args);
            return parser.ParseArguments<OnlineConfigurationFlags, OfflineConfigurationFlags, UploadConfigurationFlags, VersionConfigurationFlags>(processedArgs);
        }

        /// <summary>
        /// Version requests print the tool version, and help requests print help and exit with 0.
        /// Any other error throws with the help text, which includes the parse errors through
        /// DefaultParsingErrorsHandler.
        /// </summary>
        private void HandleHelpAndVersionOutput(IEnumerable<Error> errors, ParserResult<object> parserResult)
        {
            var errorList = errors.ToList();
            if (errorList.IsVersion())
            {
                HandleVersion();
                return;
            }

            var versionInformation = _scaResolverVersionInfoProvider.GetScaResolverVersion();
            var helpText = HelpText.AutoBuild(parserResult, ht =>
            {
                ht.Copyright = string.Empty;
                ht.Heading = $"CxSCA Resolver tool.{Environment.NewLine}Version: {versionInformation.Version}{Environment.NewLine}Looking for configuration file '{ConfigurationFile}'";
                ht.AdditionalNewLineAfterOption = false;
                ht.AddDashesToOption = true;
                return HelpText.DefaultParsingErrorsHandler(parserResult, ht);
            }, e => e);

            if (!errorList.IsHelp() && !errorList.IsVersion())
            {
                throw new ArgumentException(helpText);
            }

            Console.Write(helpText);
            Environment.Exit(0);
        }

        /// <summary>
        /// The flags parameter is unused; its optional default lets the method serve both as the
        /// WithParsed callback and as a plain call from the error path. It exits the process, so
        /// code after a call never runs.
        /// </summary>
        private void HandleVersion(VersionConfigurationFlags flags = null)
        {
            Console.Write(_scaResolverVersionInfoProvider.GetScaResolverVersion().GetToolVersionMessage() + Environment.NewLine);
            Environment.Exit(0);
        }
    }
}
