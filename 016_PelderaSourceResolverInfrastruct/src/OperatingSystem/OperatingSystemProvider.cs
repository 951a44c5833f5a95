/*
 * Reports the current operating system through RuntimeInformation.IsOSPlatform, with one method
 * for each platform checked: Windows, macOS and Linux.
 */
using System.Runtime.InteropServices;
using JetBrains.Annotations;

namespace Peldera.SourceResolver.Infrastructure.OperatingSystem;

[UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
public sealed class OperatingSystemProvider : IOperatingSystemProvider
{
    public bool IsWindows()
    {
        return RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
    }

    public bool IsMacOs()
    {
        return RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
    }

    public bool IsLinux()
    {
        return RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
    }
}
