/*
 * Pairs a certificate mount path with its file name; Empty has both blank.
 */
namespace Peldera.SourceResolver.CommandExecution.Container.ContainerManagement;

public sealed record Certificate(string MountPath, string CertName)
{
    public static Certificate Empty => new(string.Empty, string.Empty);
}
