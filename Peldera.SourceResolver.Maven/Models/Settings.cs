/*
 * Maps Maven settings.xml onto classes for XmlSerializer, with the root element named settings in
 * the Maven settings namespace; every leaf value, including flags and ports, is kept as a string.
 * MavenService deserializes an existing file into Settings, appends entries to Proxies.Proxy and
 * serializes it back, so only the elements mapped here survive that rewrite. Proxies and
 * Repositories map repeated child elements to lists, while Servers, Mirrors and PluginGroups each
 * map their child element to a single property.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Peldera.SourceResolver.Maven.Models
{
    [XmlRoot("settings", Namespace = "http://maven.apache.org/SETTINGS/1.0.0")]
    public sealed class Settings
    {
        [XmlElement("localRepository")]
        public string LocalRepository { get; set; }

        [XmlElement("interactiveMode")]
        public string InteractiveMode { get; set; }

        [XmlElement("offline")]
        public string Offline { get; set; }

        [XmlElement("pluginGroups")]
        public PluginGroups PluginGroups { get; set; }

        /// <summary>
        /// The one section MavenService edits; it is null after deserialization when the file has
        /// no proxies element.
        /// </summary>
        [XmlElement("proxies")]
        public Proxies Proxies { get; set; }
        
        [XmlElement("servers")]
        public Servers Servers { get; set; }

        [XmlElement("mirrors")]
        public Mirrors Mirrors { get; set; }

        [XmlElement("profiles")]
        public Profiles Profiles { get; set; }

        [XmlElement("activeProfiles")]
        public ActiveProfiles ActiveProfiles { get; set; }
    }

    public sealed class PluginGroups
    {
        /// <summary>
        /// A single string, so this model carries one pluginGroup value.
        /// </summary>
        [XmlElement("pluginGroup")]
        public string PluginGroup { get; set; }
    }

    /// <summary>
    /// Each instance serializes to one proxy element; MavenProxyBuilder fills every member except
    /// NonProxyHosts, and null members are left out of the output.
    /// </summary>
    public sealed class Proxy
    {
        [XmlElement("id")]
        public string Id { get; set; }

        [XmlElement("active")]
        public string Active { get; set; }

        [XmlElement("protocol")]
        public string Protocol { get; set; }

        [XmlElement("username")]
        public string Username { get; set; }
        
        [XmlElement("password")]
        public string Password { get; set; }

        [XmlElement("host")]
        public string Host { get; set; }

        /// <summary>
        /// Kept as text, so the value is copied through without numeric parsing.
        /// </summary>
        [XmlElement("port")]
        public string Port { get; set; }

        [XmlElement("nonProxyHosts")]
        public string NonProxyHosts { get; set; }
    }

    public sealed class Proxies
    {
        /// <summary>
        /// Without XmlArray, each proxy element sits directly under proxies, one per list entry.
        /// </summary>
        [XmlElement("proxy")]
        public List<Proxy> Proxy { get; set; }
    }

    public sealed class Server
    {
        [XmlElement("id")]
        public string Id { get; set; }

        [XmlElement("username")]
        public string Username { get; set; }

        [XmlElement("password")]
        public string Password { get; set; }
    }

    public sealed class Servers
    {
        /// <summary>
        /// A single property, so this model holds one server, not a list.
        /// </summary>
        [XmlElement("server")]
        public Server Server { get; set; }
    }

    public sealed class Mirror
    {
        [XmlElement("id")]
        public string Id { get; set; }

        [XmlElement("mirrorOf")]
        public string MirrorOf { get; set; }

        [XmlElement("name")]
        public string Name { get; set; }

        [XmlElement("url")]
        public string Url { get; set; }
    }

    public sealed class Mirrors
    {
        /// <summary>
        /// Likewise a single mirror rather than a list.
        /// </summary>
        [XmlElement("mirror")]
        public Mirror Mirror { get; set; }
    }

    public sealed class Activation
    {
        [XmlElement("jdk")]
        public string Jdk { get; set; }

        [XmlElement("property")]
        public Property Property { get; set; }

        [XmlElement("activeByDefault")]
        public string ActiveByDefault { get; set; }
    }

    public sealed class Repository
    {
        [XmlElement("id")]
        public string Id { get; set; }

        [XmlElement("name")]
        public string Name { get; set; }

        [XmlElement("url")]
        public string Url { get; set; }

        [XmlElement("layout")]
        public string Layout { get; set; }

        [XmlElement("snapshotPolicy")]
        public string SnapshotPolicy { get; set; }

        [XmlElement("snapshots")]
        public Snapshots Snapshots { get; set; }
    }

    public sealed class Repositories
    {
        /// <summary>
        /// Maps every repository element under repositories to one list entry.
        /// </summary>
        [XmlElement("repository")]
        public List<Repository> Repository { get; set; }
    }

    public sealed class Profile
    {
        [XmlElement("id")]
        public string Id { get; set; }

        [XmlElement("activation")]
        public Activation Activation { get; set; }

        [XmlElement("repositories")]
        public Repositories Repositories { get; set; }

        [XmlElement("properties")]
        public Properties Properties { get; set; }

        [XmlElement("pluginRepositories")]
        public PluginRepositories PluginRepositories { get; set; }
    }
}
