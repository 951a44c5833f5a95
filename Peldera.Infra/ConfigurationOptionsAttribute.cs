/*
 * Config.Net option attribute that adds an AllowDefault flag, false unless set, which the
 * configuration loader reads to decide whether a property is required.
 */
using System;
using Config.Net;

namespace Peldera.Infra
{
    [AttributeUsage(AttributeTargets.Property)]
    public class ConfigurationOptionsAttribute : OptionAttribute
    {
        public ConfigurationOptionsAttribute()
        {
            AllowDefault = false;
        }
        
        public bool AllowDefault { get; set; }
    }
}
