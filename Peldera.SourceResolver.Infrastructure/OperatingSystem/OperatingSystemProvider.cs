/*
 * Reports which operating system the process runs on by asking RuntimeInformation; each check
 * stands alone, so callers may test them in any order.
 */
using System.Runtime.InteropServices;

namespace Peldera.SourceResolver.Infrastructure.OperatingSystem;

public sealed class OperatingSystemProvider : IOperatingSystemProvider
{
    public bool IsWindows() => RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows);

    public bool IsMacOs() => RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX);

    public bool IsLinux() => RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux);
}
