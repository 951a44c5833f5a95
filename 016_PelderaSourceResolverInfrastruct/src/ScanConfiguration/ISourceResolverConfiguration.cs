/*
 * Exposes resolver settings, each marked with a ConfigurationOptions attribute that allows a
 * default and supplies its value when none is configured.
 */
using Peldera.SourceResolver.Infrastructure.ArtifactoryStorage;
using Peldera.Infra;

namespace Peldera.SourceResolver.Infrastructure.ScanConfiguration
{
    public interface ISourceResolverConfiguration
    {
        [ConfigurationOptions(AllowDefault = true, DefaultValue = false)]
        bool DisablePackageManagersProxy { get; }

        [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
        string ExtractArchives { get; set; }

        [ConfigurationOptions(AllowDefault = true, DefaultValue = 1)]
        int ExtractDepth { get; set; }

        /// <summary>
        /// The d suffix makes the boxed default a double, matching the property type rather than an
        /// int.
        /// </summary>
        [ConfigurationOptions(AllowDefault = true, DefaultValue = 10d)]
        public double Heartbeat { get; set; }
    }
}
