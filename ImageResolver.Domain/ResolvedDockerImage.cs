using ImageResolver.Domain.Registry;

namespace ImageResolver.Domain;

/// <summary>The stages (FROM lines) of one Dockerfile.</summary>
public class ResolvedDockerImage
{
    public string DockerfilePath { get; }
    public List<ContainerStage> Stages { get; }

    public ResolvedDockerImage(string dockerfilePath, List<ContainerStage> stages)
    {
        DockerfilePath = dockerfilePath;
        Stages = stages;
    }
}

/// <summary>One FROM line: registry, image and tag, and the stage's alias (AS name) if any.</summary>
public record ContainerStage(ContainerRegistry ContainerRegistry, string ContainerRegistryHost, string ImageName, string ImageTag, string Name);
