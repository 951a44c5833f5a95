/*
 * Contract for checking the pod tool and running pod install.
 */
namespace Peldera.SourceResolver.CocoaPods.CommandExecutor;

public interface ICocoaPodsCommandExecutor
{
    Task<bool> IsCocoaPodsAvailable();

    Task GeneratePodfileLock(string workingDirectory);
}
