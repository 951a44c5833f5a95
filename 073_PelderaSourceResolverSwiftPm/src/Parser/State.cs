/*
 * Pinned state of one package, with branch, revision and version tagged by their serialized key
 * names.
 */
using System.Runtime.Serialization;

namespace Peldera.SourceResolver.SwiftPm.Parser;

public sealed class State
{
    public State()
    {
    }

    [DataMember(Name = "branch")]
    public string Branch { get; set; }

    [DataMember(Name = "revision")]
    public string Revision { get; set; }

    /// <summary>
    /// Defaults to "undefined" rather than null.
    /// </summary>
    [DataMember(Name = "version")]
    public string Version { get; set; } =  "undefined";
}
