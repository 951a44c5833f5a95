/*
 * Reports whether the process runs on Windows, macOS or Linux, each through
 * RuntimeInformation.IsOSPlatform.
 */
using System.Runtime.InteropServices;

namespace ImageResolver.BusinessLogic.Os;

public sealed class OsInfoProvider : IOsInfoProvider
{
    public bool IsWindows() => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
    public bool IsMacOs() => RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
    public bool IsLinux() => RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
}
