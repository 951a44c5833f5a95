namespace Peldera.Distributed.Cache.Redis;

/// <summary>
/// The serializer type used for cached values.
/// </summary>
public enum SerializerType
{
    /// <summary>
    /// The default serializer.
    /// </summary>
    Default = 0,
    /// <summary>
    /// The Newtonsoft.Json serializer.
    /// </summary>
    Newtonsoft = 1
}
