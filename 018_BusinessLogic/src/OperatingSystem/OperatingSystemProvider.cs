using System.Runtime.InteropServices;

namespace BusinessLogic.OperatingSystem;

public sealed class OperatingSystemProvider : IOperatingSystemProvider
{
    public bool IsWindows() => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
    public bool IsMacOs() => RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
    public bool IsLinux() => RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
}
