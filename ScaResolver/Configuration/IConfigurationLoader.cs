/*
 * Loads a configuration file into IScaResolverConfiguration, reports whether it is valid and
 * supported, and applies property default values.
 */
namespace ScaResolver.Configuration
{
    public interface IConfigurationLoader
    {
        bool IsConfigurationValid { get; }
        bool IsConfigurationSupported { get; }
        IScaResolverConfiguration LoadConfiguration(string configFilePath);
        void SetPropertiesDefaultValues(IScaResolverConfiguration scaResolverConfiguration);
    }
}
