/*
 * Reads a configuration file into an IScaResolverConfiguration and fills unset properties from
 * DefaultValue attributes. The file type is taken from the extension, and only YAML files are
 * deserialized; every other case returns an empty configuration. Each load updates
 * IsConfigurationSupported, and YAML loads also update IsConfigurationValid.
 * SetPropertiesDefaultValues is applied afterwards by the caller to whatever object was loaded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using YamlDotNet.Core;
using YamlDotNet.Serialization;

namespace ScaResolver.Configuration
{
    public class ConfigurationLoader : IConfigurationLoader
    {
        public bool IsConfigurationValid { get; private set; }
        public bool IsConfigurationSupported { get; private set; }

        public IScaResolverConfiguration LoadConfiguration(string configFilePath)
        {
            var configFileType = GetConfigurationFileType(configFilePath);

            // Ini is recognized by GetConfigurationFileType but has no case here. It therefore
            // falls through with Unknown and None to an unsupported, empty result.
            switch (configFileType)
            {
                case ConfigurationFileType.Unknown:
                case ConfigurationFileType.None:
                    break;

                case ConfigurationFileType.Yaml:
                    IsConfigurationSupported = true;
                    return LoadYamlConfiguration(configFilePath);
            }

            IsConfigurationSupported = false;
            return new ScaResolverConfiguration();
        }

        private static ConfigurationFileType GetConfigurationFileType(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return ConfigurationFileType.None;

            var extension = Path.GetExtension(path).ToLowerInvariant().TrimStart('.');
            return extension switch
            {
                "ini" => ConfigurationFileType.Ini,
                "yaml" or "yml" => ConfigurationFileType.Yaml,
                _ => ConfigurationFileType.Unknown,
            };
        }

        private IScaResolverConfiguration LoadYamlConfiguration(string yamlFilePath)
        {
            // Comment lines, blank lines and the '---' and '...' document markers carry no
            // settings. A file made only of these is treated as invalid rather than deserialized.
            bool ValidLine(string line) => !line.StartsWith('#') && !string.IsNullOrWhiteSpace(line) && !"...".Equals(line) && !"---".Equals(line);

            var yamlDeserializer = new Deserializer();
            string text = null;

            try
            {
                using var reader = File.OpenText(yamlFilePath);
                text = reader.ReadToEnd();

                // Splitting on '\n' and trimming '\r' handles both Unix and Windows line endings.
                var lines = text.Split('\n').Select(s => s.Trim('\r', ' '));
                var containsContent = lines.Any(ValidLine);

                if (!containsContent)
                {
                    IsConfigurationValid = false;
                    return new ScaResolverConfiguration();
                }

                var parsedConfig = yamlDeserializer.Deserialize<ScaResolverConfiguration>(text);
                // A null deserialization result is handled the same way as an empty file.
                if (parsedConfig == null)
                {
                    IsConfigurationValid = false;
                    return new ScaResolverConfiguration();
                }

                IsConfigurationValid = true;
                return parsedConfig;
            }
            catch (YamlException ex)
            {
                // Cuts the failing span out of the text for the message. For example, Start.Index
                // 10 and End.Index 14 give the four characters at positions 10 to 13. If the text
                // is missing or shorter than End.Index, the snippet is empty. The rethrown
                // YamlException reaches the handler in GetConfiguration.
                var invalidText = text?.Length >= ex.End.Index
                    ? text.Substring((int)ex.Start.Index, (int)(ex.End.Index - ex.Start.Index))
                    : "";

                var innerExceptionMessage = $"Failed parsing '{invalidText}'@{ex.Start.Line}:{ex.Start.Column}";
                throw new YamlException(innerExceptionMessage, ex);
            }
            catch (Exception)
            {
                // Other failures, such as a missing or unreadable file, return null instead of
                // throwing, which lets callers fall back to another file.
                IsConfigurationValid = false;
                return null;
            }
        }

        /// <summary>
        /// GetProperties on an interface omits inherited interfaces, so their properties are added
        /// from GetInterfaces. A property takes its DefaultValue only when its current value equals
        /// the type's CLR default: null for reference types, 0 or false for value types. So an int
        /// left at 0 with DefaultValue(5) becomes 5, and so does one explicitly set to 0.
        /// </summary>
        public void SetPropertiesDefaultValues(IScaResolverConfiguration scaResolverConfiguration)
        {
            var type = typeof(IScaResolverConfiguration);
            var properties = type.GetProperties().ToList();
            foreach (var interfaceType in type.GetInterfaces())
            {
                properties.AddRange(interfaceType.GetProperties());
            }

            foreach (var property in properties)
            {
                var attribute = property.GetCustomAttribute<DefaultValueAttribute>();

                if (attribute == null)
                    continue;

                // The attribute comes from the interface, but the value is read and written
                // through the same-named property on the runtime type. Names that type doesn't
                // expose are skipped.
                var propertyInfo = scaResolverConfiguration.GetType().GetProperty(property.Name);
                if (propertyInfo == null)
                    continue;

                var value = propertyInfo.GetValue(scaResolverConfiguration);
                var defaultValue = GetDefaultValue(propertyInfo.PropertyType);

                if (Equals(value, defaultValue))
                    propertyInfo.SetValue(scaResolverConfiguration, attribute.Value);
            }
        }

        private static object GetDefaultValue(Type type)
        {
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }

        private enum ConfigurationFileType
        {
            None,
            Unknown,
            Ini,
            Yaml
        }
    }
}
