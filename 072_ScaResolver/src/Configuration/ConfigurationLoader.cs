/*
 * Builds the resolver's settings object with Config.Net, either from a Configuration.yml beside
 * the running executable or from a file path the caller passes in. LoadConfiguration first reads
 * that file to learn whether it parses as a YAML mapping and whether it holds any content lines,
 * and records the result in IsConfigurationValid. LoadCustomConfiguration routes on the file
 * extension: ini sets ConfigurationNotSupported and returns null, a blank path returns null, and
 * anything else is read as YAML. IsUsingDefaultConfiguration compares every public property of the
 * settings interface against its declared default.
 */
using Config.Net;
using ScaResolver.CommandLineArgs.GeneralConfigurations;
using Serilog.Events;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using YamlDotNet.Serialization;

namespace ScaResolver.Configuration;

public class ConfigurationLoader : IConfigurationLoader
{
    /// <summary>
    /// Result of classifying a custom configuration path by its extension.
    /// </summary>
    private enum ConfigurationFileType
    {
        Ini,
        Yaml,
        None,
        Unknown
    }

    /// <summary>
    /// Built once, when the type is first used, from the interface and every interface it inherits,
    /// so properties declared on parent interfaces are included too.
    /// </summary>
    private static readonly PropertyInfo[] ScaResolverConfigurationProperties = GetAncestorTypesAndSelf(typeof(IScaResolverConfiguration))
        .SelectMany(c => c.FindMembers(MemberTypes.Property, BindingFlags.Public | BindingFlags.Instance, (_, _) => true, null))
        .OfType<PropertyInfo>().ToArray();

    /// <summary>
    /// Fallback defaults that GetDefaultValueForProperty uses only when no OptionAttribute default
    /// is found for the property.
    /// </summary>
    private static readonly IDictionary<string, object> NonDefaultFromConfigurationFile = new Dictionary<string, object>
    {
        { nameof(ScaResolverConfiguration.ServerUrl), "https://api-sca.vendor.example" },
        { nameof(ScaResolverConfiguration.AuthenticationServerUrl), "https://platform.vendor.example" },
        { nameof(ScaResolverConfiguration.ScaAppUrl), "https://sca.vendor.example" },
        { nameof(ScaResolverConfiguration.ProjectName), string.Empty }
    };

    public bool IsConfigurationValid { get; private set; }

    public bool ConfigurationNotSupported { get; private set; }

    public IScaResolverConfiguration LoadCustomConfiguration(ICommonConfigurationFlags flags)
    {
        var customConfigurationFileType = GetConfigurationFileType(flags.ConfigFileLocation);

        switch (customConfigurationFileType)
        {
            // INI files are recognised but refused; callers must check ConfigurationNotSupported
            // to tell this null apart from the no-path case.
            case ConfigurationFileType.Ini:
                ConfigurationNotSupported = true;
                return null;
            case ConfigurationFileType.None:
                return null;
            // Yaml has no case of its own, so it reaches default together with Unknown; any
            // non-blank path that is not ini is read as YAML.
            case ConfigurationFileType.Unknown:
            default:
                return LoadCustomYamlConfiguration(flags.ConfigFileLocation);
        }
    }

    private static ConfigurationFileType GetConfigurationFileType(string path)
    {
        // Null, empty or whitespace-only paths mean no custom file was given.
        if (string.IsNullOrWhiteSpace(path))
        {
            return ConfigurationFileType.None;
        }

        // Comparison ignores case and the leading dot: "conf.YML" gives ".YML", then "yml", then
        // Yaml; a path with no extension gives "" and so Unknown.
        return Path.GetExtension(path).ToLowerInvariant().TrimStart('.') switch
        {
            "ini" => ConfigurationFileType.Ini,
            "yaml" or "yml" => ConfigurationFileType.Yaml,
            _ => ConfigurationFileType.Unknown
        };
    }

    /// <summary>
    /// Recurses through implemented interfaces and base classes; for an interface BaseType is null,
    /// which ends that branch. Distinct drops types reached by more than one route.
    /// </summary>
    private static IEnumerable<Type> GetAncestorTypesAndSelf(Type type) => type == null
        ? Enumerable.Empty<Type>()
        : Enumerable.Repeat(type, 1)
            .Concat(type.GetInterfaces().SelectMany(GetAncestorTypesAndSelf))
            .Concat(GetAncestorTypesAndSelf(type.BaseType))
            .Distinct();

    public static bool IsUsingDefaultConfiguration(IScaResolverConfiguration configuration) => ScaResolverConfigurationProperties
        .All(propertyInfo =>
        {
            var currentValue = propertyInfo.GetValue(configuration);
            var defaultValue = GetDefaultValueForProperty(typeof(IScaResolverConfiguration), propertyInfo.Name);

            return IsEqual(currentValue, defaultValue);
        });

    private static bool IsEqual(object currentValue, object defaultValue)
    {
        // Values count as equal if any one test passes: same reference; default.Equals(current); a
        // null default with a current value of false; a string default that parses as a bool equal
        // to the current bool ("true" against true); or an int default equal to the current enum's
        // numeric value.
        if (currentValue != defaultValue &&
            (defaultValue == null || !defaultValue.Equals(currentValue)) &&
            (defaultValue != null || currentValue is not bool || (bool)currentValue) &&
            (defaultValue is not string str || currentValue is not bool boolValue || !bool.TryParse(str, out var b) || boolValue != b) &&
            (currentValue is not Enum @enum || defaultValue is not int x || x != Convert.ToInt32(@enum)))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Looks at the type, its base classes up to but not including object, and its interfaces, in
    /// that order, and takes the first DefaultValue named argument of an OptionAttribute on a
    /// property with this name.
    /// </summary>
    public static object GetDefaultValueForProperty(Type type, string propertyName)
    {
        var types = new List<Type> { type };

        for (var currentType = type.BaseType; currentType != null && currentType != typeof(object); currentType = currentType.BaseType)
        {
            types.Add(currentType);
        }

        types.AddRange(type.GetInterfaces());

        var defaultValue = types.SelectMany(
                currentType => currentType.FindMembers(
                    MemberTypes.Property, BindingFlags.Instance | BindingFlags.Public,
                    (objMemberInfo, _) => propertyName == objMemberInfo.Name,
                    null))
            .SelectMany(c => c.CustomAttributes)
            .Where(c => c.AttributeType == typeof(OptionAttribute)).SelectMany(c => c.NamedArguments)
            .Where(c => c.MemberName == nameof(OptionAttribute.DefaultValue))
            .Select(c => c.TypedValue.Value).FirstOrDefault();

        // The fallback table is used only when no attribute default was found, so an attribute
        // default always wins.
        if (defaultValue is null && NonDefaultFromConfigurationFile.ContainsKey(propertyName))
        {
            return NonDefaultFromConfigurationFile[propertyName];
        }

        return defaultValue;
    }

    public IScaResolverConfiguration LoadConfiguration()
    {
        // If the main module's file name is unavailable, the directory part becomes empty and the
        // path is resolved against the current directory.
        var yamlFilePath = Path.Combine(
            Path.GetDirectoryName(Process.GetCurrentProcess().MainModule?.FileName) ?? string.Empty,
            "Configuration.yml");

        var (isYamlValid, yamlExists) = CheckYamlFile(yamlFilePath);

        // A file with no content lines still counts as valid, even though it cannot be loaded.
        IsConfigurationValid = isYamlValid || yamlExists;

        var builder = new ConfigurationBuilder<IScaResolverConfiguration>();

        if (isYamlValid)
        {
            IsConfigurationValid = true;
            builder.UseYamlFile(yamlFilePath);
        }

        // Without a usable YAML file the builder has no source, so the result carries only
        // declared defaults.
        return builder.Build();
    }

    private static (bool, bool) CheckYamlFile(string yamlFilePath)
    {
        // Lines are trimmed at the start before this test; "---" and "..." are YAML document start
        // and end markers, and like comments and blank lines they do not count as content.
        bool ValidLine(string line) => !line.StartsWith('#') && !string.IsNullOrWhiteSpace(line) && !"...".Equals(line) &&
                                       !"---".Equals(line);

        var deserializer = new Deserializer();
        try
        {
            using var fileStream = File.OpenText(yamlFilePath);

            var stringData = fileStream.ReadToEnd();

            var fileWithoutData = !stringData.Split('\n').Select(c => c.TrimStart()).Any(ValidLine);

            // An empty document deserializes to null, so a file with only comments is reported as
            // not valid but without data.
            var validFile = deserializer.Deserialize<Dictionary<dynamic, dynamic>>(stringData) != null;

            return (validFile, fileWithoutData);
        }
        catch (Exception)
        {
            // A missing or unreadable file, or YAML whose top level is not a mapping, gives
            // (false, false).
            return (false, false);
        }
    }

    /// <summary>
    /// Unlike LoadConfiguration, no check is made before building from the custom path.
    /// </summary>
    private static IScaResolverConfiguration LoadCustomYamlConfiguration(string path) => new ConfigurationBuilder<IScaResolverConfiguration>()
        .UseYamlFile(path).Build();
}
