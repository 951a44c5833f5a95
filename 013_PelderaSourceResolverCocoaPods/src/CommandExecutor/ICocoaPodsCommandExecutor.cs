/*
 * Declares the two pod operations the resolver calls: the availability check and lock generation
 * in a working directory.
 */
using System.Threading.Tasks;

namespace Peldera.SourceResolver.CocoaPods.CommandExecutor
{
    public interface ICocoaPodsCommandExecutor
    {
        Task<bool> IsCocoaPodsAvailable();
        Task GeneratePodfileLock(string workingDirectory);
    }
}
