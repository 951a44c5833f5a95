/*
 * Reports the current operating system through RuntimeInformation.IsOSPlatform, one platform per
 * method. Each call queries the runtime anew, and nothing is cached.
 */
using System.Runtime.InteropServices;

namespace Peldera.SourceResolver.Infrastructure.OperatingSystem
{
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
}
