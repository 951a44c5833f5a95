using System.Collections.Generic;
using System.Xml.Serialization;

namespace Peldera.SourceResolver.Maven.Models;

/// <summary>
/// Represents the settings.xml configuration file, responsible for configuration of the maven project.
/// </summary>
[XmlRoot(ElementName = "settings", Namespace = "http://maven.apache.org/SETTINGS/1.0.0")]
public sealed class Settings
{
    /// <summary>
    /// Represents the maven local repository path.
    /// This is specified in the settings.xml configuration file.
    /// </summary>
    [XmlElement("localRepository")]
    public string LocalRepository { get; set; }

    /// <summary>
    /// The settings for maven interactive mode.
    /// This is specified in the settings.xml configuration file.
    /// </summary>
    [XmlElement("interactiveMode")]
    public string InteractiveMode { get; set; }

    /// <summary>
    /// A flag whether maven should operate offline.
    /// This is specified in the settings.xml configuration file.
    /// </summary>
    [XmlElement("offline")]
    public string Offline { get; set; }

    /// <summary>
    /// Values are read with XmlSerializer under the settings 1.0.0 namespace, so a file declaring
    /// another namespace leaves these properties null.
    /// </summary>
    [XmlElement("pluginGroups")]
    public PluginGroups PluginGroups { get; set; }

    [XmlElement("proxies")]
    public Proxies Proxies { get; set; }

    /// <summary>
    /// A single element is bound here, so when several server entries appear only one is kept.
    /// </summary>
    [XmlElement("servers")]
    public Servers Servers { get; set; }

    /// <summary>
    /// Like servers, only one mirror entry is bound.
    /// </summary>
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
    /// Only one plugin group is kept.
    /// </summary>
    [XmlElement("pluginGroup")]
    public string PluginGroup { get; set; }
}

public sealed class Proxies
{
    [XmlElement("proxy")]
    public List<Proxy> Proxy { get; set; }
}

public sealed class Servers
{
    [XmlElement("server")]
    public Server Server { get; set; }
}

public sealed class Mirrors
{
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

public sealed class Repositories
{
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

public sealed class Properties
{
    /// <summary>
    /// Only the tomcatPath property is bound; other profile properties are ignored on read.
    /// </summary>
    [XmlElement("tomcatPath")]
    public string TomcatPath { get; set; }
}

public sealed class Snapshots
{
    [XmlElement("enabled")]
    public string Enabled { get; set; }
}

public sealed class PluginRepositories
{
    [XmlElement("pluginRepository")]
    public List<PluginRepository> PluginRepository { get; set; }
}

public sealed class Profiles
{
    [XmlElement("profile")]
    public List<Profile> Profile { get; set; }
}

public sealed class ActiveProfiles
{
    /// <summary>
    /// Each activeProfile element becomes one entry; the list stays null when the element is
    /// absent.
    /// </summary>
    [XmlElement("activeProfile")]
    public List<string> ActiveProfile { get; set; }
}
