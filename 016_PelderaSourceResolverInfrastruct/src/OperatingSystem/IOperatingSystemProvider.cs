namespace Peldera.SourceResolver.Infrastructure.OperatingSystem;

/// <summary>
/// Class that allows to recognize the operating system of the host machine
/// </summary>
public interface IOperatingSystemProvider
{
    /// <summary>
    /// Checks if the operating system is Windows
    /// </summary>
    /// <returns>True if the operating system is Windows, otherwise is false</returns>
    bool IsWindows();
        
    /// <summary>
    /// Checks if the operating system is MacOS
    /// </summary>
    /// <returns>True if the operating system is MacOS, otherwise is false</returns>
    bool IsMacOs();
        
    /// <summary>
    /// Checks if the operating system is Linux
    /// </summary>
    /// <returns>True if the operating system is Linux, otherwise is false</returns>
    bool IsLinux();
}
