/*
 * The registries a stage may name; for Docker, image names drop the host.
 */
namespace ImageResolver.Domain.Registry;

public enum ContainerRegistry
{
    Docker,
    MCR,
    ECR
}
