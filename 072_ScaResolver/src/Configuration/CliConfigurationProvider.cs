/*
 * Turns raw command-line arguments into a ScaResolverConfiguration. It normalizes the tokens,
 * parses them against four verb flag types, and hands the matched verb's flags to its handler. The
 * online, offline and upload handlers each resolve a base configuration through GetConfiguration,
 * and the flags object applies its values on top of it. Help and version print text and end the
 * process with code 0, while other parse errors throw an ArgumentException that carries the
 * generated help text.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CommandLine;
using CommandLine.Text;
using Peldera.Logging.Abstractions.Interfaces;
using ScaResolver.CommandLineArgs.GeneralConfigurations;
using ScaResolver.Verbs;
using ScaResolver.Verbs.Offline;
using ScaResolver.Verbs.Online;
using ScaResolver.Verbs.Upload;

namespace ScaResolver.Configuration;

public class CliConfigurationProvider
{
    private readonly IConfigurationLoader _configurationLoader;
    public const string ConfigurationFile = "Configuration.yml";
    public bool IsConfigurationValid => _configurationLoader.IsConfigurationValid;
    public bool ConfigurationNotSupported => _configurationLoader.ConfigurationNotSupported;

    public CliConfigurationProvider(IConfigurationLoader configurationLoader)
    {
        _configurationLoader = configurationLoader;
    }

    /// <summary>
    /// At most one WithParsed callback matches the parsed verb type and overwrites
    /// clientConfiguration. The version callback and the not-parsed callback end the process or
    /// throw rather than return.
    /// </summary>
    public ScaResolverConfiguration GenerateExecutionOptions(string[] args, IScaResolverConfiguration? configuration = null)
    {
        ScaResolverConfiguration clientConfiguration;
        try
        {
            var parsedResult = GetParsedArgs(args);
                
            clientConfiguration = new ScaResolverConfiguration();

            parsedResult
                .WithParsed<OnlineConfigurationFlags>(flags =>
                    {
                        clientConfiguration = OnlineCommandLineFlagsHandler(configuration, flags);
                    })
                .WithParsed<OfflineConfigurationFlags>(flags =>
                    {
                        clientConfiguration = OfflineCommandLineFlagsHandler(configuration, flags);
                    })
                .WithParsed<UploadConfigurationFlags>(flags =>
                    {
                        clientConfiguration = UploadCommandLineFlagsHandler(configuration, flags);
                    })
                .WithParsed((Action<VersionConfigurationFlags>)HandleVersion)
                .WithNotParsed<object>(errors => HandleHelpAndVersionOutput(errors, parsedResult));
            
            return clientConfiguration;
        }
        catch (TargetInvocationException e)
        {
            throw e.InnerException!;
        }
    }

    private ScaResolverConfiguration OnlineCommandLineFlagsHandler(IScaResolverConfiguration? configuration,
        OnlineConfigurationFlags flags)
    {
        var config = GetConfiguration(configuration, flags);
        return flags.HandleConfigurationFlags(config);
    }

    private ScaResolverConfiguration OfflineCommandLineFlagsHandler(IScaResolverConfiguration? configuration,
        OfflineConfigurationFlags flags)
    {
        var config = GetConfiguration(configuration, flags);
        return flags.HandleConfigurationFlags(config);
    }

    private ScaResolverConfiguration UploadCommandLineFlagsHandler(IScaResolverConfiguration? configuration,
        UploadConfigurationFlags flags)
    {
        var config = GetConfiguration(configuration, flags);
        return flags.HandleConfigurationFlags(config);
    }

    /// <summary>
    /// An explicitly passed configuration wins. Next comes LoadCustomConfiguration with the verb's
    /// flags, and LoadConfiguration reads the default file only when that also yields null.
    /// </summary>
    private IScaResolverConfiguration GetConfiguration(IScaResolverConfiguration? configuration, ICommonConfigurationFlags flags)
    {

        var configFromCustomPath = configuration ?? _configurationLoader.LoadCustomConfiguration(flags);

        var configFromDefaultPath = configFromCustomPath ?? _configurationLoader.LoadConfiguration();

        return configFromDefaultPath;
    }

    private static ParserResult<object> GetParsedArgs(string[] args)
    {
        // '-h' becomes '--help'. In any other dash-prefixed token, underscores become dashes only
        // before the first '=', so '--project_name=a_b' becomes '--project-name=a_b'. Tokens
        // without a leading dash, such as the verb, pass through unchanged.
        var parameters = args.Select((arg, _) =>
        {
            if (arg == "-h")
                return "--help";

            if (arg.StartsWith("-"))
            {
                var argument = arg.Split('=', 2);
                var name = argument[0].Replace("_", "-");
                // Splitting into at most two pieces keeps any further '=' inside the value, and a
                // token with no '=' gets no suffix, so '--verbose' stays '--verbose'.
                var value = argument.Length == 2 ? "=" + argument[1] : string.Empty;
                return name + value;
            }

            return arg;
        });

        var parser = new Parser(settings =>
        {
            settings.AutoHelp = true;
            // The parser's built-in version option is off, so version output comes from the
            // version verb and HandleVersion.
            settings.AutoVersion = false;
            settings.CaseInsensitiveEnumValues = true;
        });

        var parserResult = parser.ParseArguments<OnlineConfigurationFlags, OfflineConfigurationFlags, UploadConfigurationFlags, VersionConfigurationFlags>(parameters);

        return parserResult;
    }

    private static void HandleHelpAndVersionOutput(IEnumerable<Error> errors, ParserResult<object> parserResult)
    {
        var errorsList = errors.ToList();
        if (errorsList.IsVersion())
        {
            HandleVersion();
            return;
        }

        var scaResolverVersion = GetScaResolverVersion();

        var helpText = HelpText.AutoBuild(parserResult,
            ht =>
            {
                ht.Copyright = string.Empty;
                ht.Heading = $"CxSCA Resolver tool.{Environment.NewLine}Version: {scaResolverVersion}" +
                             $"{Environment.NewLine}Looking for configuration file '{ConfigurationFile}'";
                ht.AdditionalNewLineAfterOption = false;
                ht.AddDashesToOption = true;
                return HelpText.DefaultParsingErrorsHandler(parserResult, ht);
            },
            e => e,
            true);

        // Only genuine parse errors throw, and the exception message is the full help text with
        // the error descriptions added by DefaultParsingErrorsHandler.
        if (!errorsList.IsHelp() && !errorsList.IsVersion())
            throw new ArgumentException(helpText);

        Console.Write((string)helpText);
        // Code 0 is returned to indicate the program executed successfully
        Environment.Exit(0);
    }

    /// <summary>
    /// The optional parameter lets this method serve as the version verb's callback and also be
    /// called directly from the error path.
    /// </summary>
    private static void HandleVersion(VersionConfigurationFlags? flags = null)
    {
        var version = GetScaResolverVersion();

        Console.Write($"CxSCA Resolver {version}{Environment.NewLine}");
        // Code 0 is returned to indicate the program executed successfully
        Environment.Exit(0);
    }

    internal static string GetScaResolverVersion()
    {
        var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        var assemblyVersion = assembly.GetName().Version;

        return assemblyVersion?.ToString(3) ?? "1.0.0";
    }
}
