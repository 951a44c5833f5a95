namespace Peldera.SourceResolver.Carthage.Cache;

/// <summary>
/// Settings of the Carthage package cache, loaded from environment variables by the core's registrar; no setting is read here.
/// </summary>
public interface ICarthageCacheConfiguration
{
}
