/*
 * Builds typed settings with Config.Net from a JSON file and environment variables, or from
 * environment variables alone, then walks the settings interface by reflection and throws if a
 * required property still holds its default. Both public loaders go through LoadFromConfigStores,
 * which adds the stores in the order given, adds any type parsers a subclass registered through
 * AddTypeParser, builds the object and then runs EnforceRequiredProperties. That check recurses
 * into nested interface-typed sections and into inherited interfaces, building dotted key names
 * such as Parent.Child. CanPropertyBeDefault splits the properties into required and optional.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Config.Net;
using Config.Net.Json.Stores;
using static MoreLinq.Extensions.ForEachExtension;

namespace Peldera.Infra
{
    public class ConfigurationProvider
    {
        /// <summary>
        /// Relative folder, so it is resolved against the process working directory when the file
        /// is checked and opened.
        /// </summary>
        private const string ConfigurationFolderName = "Configuration";
        
        /// <summary>
        /// Every load on this instance applies all parsers in this list, so they must be added
        /// before loading.
        /// </summary>
        private readonly List<ITypeParser> _typeParsers;
        
        public ConfigurationProvider()
        {
            _typeParsers = new List<ITypeParser>();
        }
        
        /// <summary>
        /// The file must exist before any store is created, so a missing file fails here with the
        /// expected full path in the message.
        /// </summary>
        public TConfig LoadFromFileAndEnvironmentVariables<TConfig>() where TConfig : class
        {
            var jsonFilePath = Path.Join(
                ConfigurationFolderName,
                GetInterfaceMatchingConfigFileName(typeof(TConfig).Name));
            EnsureConfigurationFileExists(jsonFilePath);
            return LoadFromConfigStores<TConfig>(
                new JsonFileConfigStore(jsonFilePath, true),
                new EnvironmentVariablesConfigStore());
        }
        
        public TConfig LoadFromEnvironmentVariables<TConfig>() where TConfig : class
        {
            return LoadFromConfigStores<TConfig>(new EnvironmentVariablesConfigStore());
        }
        
        /// <summary>
        /// IsKeyProvided later asks these same stores, so a key counts as provided if any of them
        /// returns a non-null value for it.
        /// </summary>
        private TConfig LoadFromConfigStores<TConfig>(params IConfigStore[] configStores) where TConfig : class
        {
            var builder = new ConfigurationBuilder<TConfig>();
            foreach (var configStore in configStores)
            {
                builder.UseConfigStore(configStore);
            }
            foreach (var typeParser in _typeParsers)
            {
                builder.UseTypeParser(typeParser);
            }
            var config = builder.Build();
            // Validation runs right after Build, so a missing required setting throws at load
            // time.
            EnforceRequiredProperties(config, typeof(TConfig), configStores);
            return config;
        }
        
        /// <summary>
        /// A parser added after a load affects only later loads on this instance.
        /// </summary>
        protected void AddTypeParser(ITypeParser typeParser)
        {
            _typeParsers.Add(typeParser);
        }
        
        /// <summary>
        /// Passes the name through TrimFirstChar with 'I' and appends .json; the error text below
        /// describes the expected result, e.g. IFooConfig giving FooConfig.json.
        /// </summary>
        private static string GetInterfaceMatchingConfigFileName(string interfaceName)
        {
            return $"{interfaceName.TrimFirstChar('I')}.json";
        }

        private static void EnsureConfigurationFileExists(string path)
        {
            if (File.Exists(path) == false)
            {
                throw new FileLoadException($"Can\'t locate config file at {Path.GetFullPath(path)}\nConfig file should match interface name, without the \'I\' and with a .json extension");
            }
        }

        /// <summary>
        /// Only null counts as absent, so a store returning an empty string still marks the key as
        /// provided.
        /// </summary>
        private static bool IsKeyProvided(string fullKeyName, IReadOnlyCollection<IConfigStore> configStores) =>
            configStores.Any(configStore => configStore.Read(fullKeyName) is not null);

        /// <summary>
        /// parentKeyName is null at the top level and gains '.' plus the property name per nested
        /// section; properties come from declaredType, so each level checks only members declared
        /// on that interface.
        /// </summary>
        private static void EnforceRequiredProperties(object configInstance, Type declaredType, IReadOnlyCollection<IConfigStore> configStores, string parentKeyName = null)
        {
            // Key false holds required properties and key true holds those marked AllowDefault =
            // true; a lookup returns an empty sequence for a missing key, so either group may be
            // empty.
            var propertiesLookup = declaredType.GetProperties().ToLookup(CanPropertyBeDefault);
            propertiesLookup[false].ForEach(property => EnsureNotDefault(configInstance, property, declaredType, parentKeyName));
            // A nested interface section is entered when it is required, or when it is optional
            // and some store returns a value for the section key itself; an optional section
            // without such a key is skipped, so its inner required properties are not enforced.
            foreach (var declaredProperty in propertiesLookup[true].Where(property => IsKeyProvided(parentKeyName.JoinIgnoreNull(property.Name, '.'), configStores))
                .Concat(propertiesLookup[false])
                .Where(property => property.PropertyType.IsInterface))
            {
                EnforceRequiredProperties(declaredProperty.GetValue(configInstance), declaredProperty.PropertyType, configStores, parentKeyName.JoinIgnoreNull(declaredProperty.Name, '.'));
            }
            // GetProperties on an interface type returns only its own members, so inherited
            // interfaces are walked separately, keeping the same key prefix.
            foreach (var parentInterfaceType in declaredType.GetInterfaces())
            {
                EnforceRequiredProperties(configInstance, parentInterfaceType, configStores, parentKeyName);
            }
        }

        private static void EnsureNotDefault(object configInstance, PropertyInfo property, Type declaredType, string parentKeyName)
        {
            var propertyValue = property.GetValue(configInstance);
            // bool and enum properties are exempt, so false or an enum's zero value is always
            // accepted.
            if (property.PropertyType == typeof(bool) || property.PropertyType.IsEnum)
            {
                return;
            }
            bool isDefaultValue;
            if (property.PropertyType.IsValueType)
            {
                // Compared with a fresh default instance, so an int of 0 or a TimeSpan of zero
                // counts as missing.
                isDefaultValue = propertyValue is null || propertyValue.Equals(Activator.CreateInstance(property.PropertyType));
            }
            else if (property.PropertyType == typeof(string))
            {
                // Judged by the IsNullOrWhitespace extension.
                isDefaultValue = ((string) propertyValue).IsNullOrWhitespace();
            }
            else
            {
                // Any other reference type, nested sections included, counts as missing only when
                // null.
                isDefaultValue = propertyValue is null;
            }
            if(isDefaultValue)
            {
                var fullKeyName = string.Join('.', parentKeyName, property.Name);
                throw new Exception(
                    $"Error - illegal default value in configuration.  [{nameof(declaredType)}={declaredType}, " +
                    $"Config key name: {nameof(fullKeyName)}={fullKeyName}, " +
                    $"{nameof(propertyValue)}={propertyValue}]");
            }
        }
        /// <summary>
        /// Returns false, meaning required, when no ConfigurationOptionsAttribute or subclass of it
        /// is present. When several are present, they must all agree on AllowDefault; one true and
        /// one false throws.
        /// </summary>
        private static bool CanPropertyBeDefault(PropertyInfo property)
        {
            var configurationOptionsAttributes = property
                .GetCustomAttributes()
                .Where(attribute => attribute is ConfigurationOptionsAttribute)
                .Cast<ConfigurationOptionsAttribute>();
            // Select does not filter, so this is true exactly when at least one such attribute is
            // present.
            if (!configurationOptionsAttributes.Select(attribute => attribute.AllowDefault).Any())
            {
                return false;
            }
            var canBeDefault = configurationOptionsAttributes.Select(attribute => attribute.AllowDefault).First();
            if (configurationOptionsAttributes.Select(attribute => attribute.AllowDefault).Any(requiredFlag => requiredFlag != canBeDefault))
            {
                throw new Exception($"Error in ConfigurationProvider: Multiple conflicting required flags defined for property. [Name={property.Name}]");
            }
            return canBeDefault;
        }
    }
}
