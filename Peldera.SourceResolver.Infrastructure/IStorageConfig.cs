/*
 * Each setting declares a default through ConfigurationOptions: cloud storage off, URL validity
 * 240 minutes, command output storage off. Only EnableCommandOutputStorage has a setter.
 */
using Peldera.Infra;

namespace Peldera.SourceResolver.Infrastructure;

public interface IStorageConfig
{
    [ConfigurationOptions(AllowDefault = true, DefaultValue = false)]
    public bool UseCloudStorage { get; }

    [ConfigurationOptions(AllowDefault = true, DefaultValue = 240)]
    public int UrlValidityPeriodInMinutes { get; }

    [ConfigurationOptions(AllowDefault = true, DefaultValue = false)]
    public bool EnableCommandOutputStorage { get; set; }
}
