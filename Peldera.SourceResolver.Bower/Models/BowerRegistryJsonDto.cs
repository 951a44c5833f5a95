/*
 * Data shape for Bower configuration JSON, read through Newtonsoft.Json. Keys with hyphens are
 * mapped by JsonProperty, while the others match their property names, which Newtonsoft compares
 * case-insensitively when reading. Storage and Scripts are nested objects that may be absent.
 */
#region

using System.Collections.Generic;
using Newtonsoft.Json;

#endregion

#nullable enable

namespace Peldera.SourceResolver.Bower.Models
{
    public sealed class BowerRegistryJsonDto
    {
        public string? Registry { get; set; }
        public string? Proxy { get; set; }

        [JsonProperty(PropertyName = "https-proxy")]
        public string? HttpsProxy { get; set; }

        public List<string>? Resolvers { get; set; }
        public string? Cwd { get; set; }
        public string? Directory { get; set; }

        [JsonProperty(PropertyName = "shorthand-resolver")]
        public string? ShorthandResolver { get; set; }

        public string? Ca { get; set; }
        /// <summary>
        /// Color, Timeout, StrictSsl and Interactive are value types, so a missing key reads as
        /// false or 0 and cannot be told apart from an explicit false or 0.
        /// </summary>
        public bool Color { get; set; }
        public int Timeout { get; set; }

        [JsonProperty(PropertyName = "strict-ssl")]
        public bool StrictSsl { get; set; }

        public Storage? Storage { get; set; }
        public bool Interactive { get; set; }
        public List<string?>? ShallowCloneHosts { get; set; }
        public Scripts? Scripts { get; set; }
        public List<string>? IgnoredDependencies { get; set; }
    }

    public sealed class Storage
    {
        public string? Packages { get; set; }
        public string? Registry { get; set; }
        public string? Links { get; set; }
    }

    public sealed class Scripts
    {
        public string? Preinstall { get; set; }
        public string? Postinstall { get; set; }
        public string? Preuninstall { get; set; }
    }
}
