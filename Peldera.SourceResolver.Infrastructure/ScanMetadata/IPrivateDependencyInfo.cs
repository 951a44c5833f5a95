/*
 * Exposes a private dependency's name, version and type, each as a read-only string.
 */
namespace Peldera.SourceResolver.Infrastructure.ScanMetadata;

public interface IPrivateDependencyInfo
{
    string PrivateDependencyName { get; }
    string PrivateDependencyVersion { get; }
    string PrivateDependencyType { get; }
}
