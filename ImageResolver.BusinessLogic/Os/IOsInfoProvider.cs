/*
 * Answers which operating system the current process runs on.
 */
namespace ImageResolver.BusinessLogic.Os;

public interface IOsInfoProvider
{
    bool IsWindows();
    bool IsMacOs();
    bool IsLinux();
}
