/*
 * Contract for resolving a Bower project's dependency tree and reporting installation and
 * partial-result state.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Peldera.SourceResolver.Bower.Services;

public interface IBowerService
{
    Task<IReadOnlyCollection<BowerTextTreeRow>> ResolveDependencyTree(string workingDirectory, string bowerRcFilePath);

    bool IsPartialResults();

    Task<bool> IsInstalled();
}
