/*
 * Contract for checking Lerna's presence and running its bootstrap, optionally hoisted.
 */
using System.Threading.Tasks;

namespace Peldera.SourceResolver.Npm.Services;

public interface ILernaCommandExecutor
{
    Task<bool> IsInstalled();

    Task RunBootstrapCommand(string workingDirectory, bool useHoistFlag);
}
