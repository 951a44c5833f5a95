/*
 * Declares a single boolean setting, EnableCommandOutputStorage, which its attribute allows to be
 * left unset, defaulting to false.
 */
using System.ComponentModel.DataAnnotations;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Models;
using Peldera.SourceResolver.Infrastructure.SchedulerConfiguration;

namespace Peldera.SourceResolver;

public interface IStorageConfig
{
    [ConfigurationOptions(AllowDefault = true, DefaultValue = false)]
    bool EnableCommandOutputStorage { get; set; }
}
