/*
 * Reports whether the current platform is Windows, macOS or Linux.
 */
namespace Peldera.SourceResolver.Infrastructure.OperatingSystem;

public interface IOperatingSystemProvider
{
    bool IsWindows();
    bool IsMacOs();
    bool IsLinux();
}
