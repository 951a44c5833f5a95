using System.ComponentModel;
using Serilog.Events;

namespace ScaResolver.Configuration
{
    /// <summary>
    /// Values that come either from the command line or from the configuration file.
    /// </summary>
    public interface IMultiSourceConfiguration
    {
        string PrivateDependencyType { get; }
        string PrivateDependencyName { get; }
        string PrivateDependencyVersion { get; }

        [DefaultValue(LogEventLevel.Information)]
        LogEventLevel LogLevel { get; }

        bool DisableEvidenceCloudAnalysis { get; }
        string SaveEvidencePath { get; }
        string SsoProviderName { get; }
        string Account { get; }
        string Username { get; }
        string Password { get; }
    }
}
