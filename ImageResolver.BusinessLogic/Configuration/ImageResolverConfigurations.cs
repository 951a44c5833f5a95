namespace ImageResolver.BusinessLogic;

/// <summary>Registered by RegisterImageResolver; the container path reads no setting of its own.</summary>
public interface IImageResolverInfrastructureConfiguration
{
}

/// <summary>Registered by RegisterImageResolver; images are pulled with the docker client's own login.</summary>
public interface IRegistryCredentialsConfiguration
{
}
