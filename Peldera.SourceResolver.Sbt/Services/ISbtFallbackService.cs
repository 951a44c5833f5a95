/*
 * Contract for generating fallback files from sbt command output and later removing a set of
 * folders.
 */
namespace Peldera.SourceResolver.Sbt.Services;

using System.Collections.Generic;

public interface ISbtFallbackService
{
    Task<IEnumerable<string>> GenerateFallbackFiles(string commandOutput);
    void RemoveFallbackFiles(IEnumerable<string> folders);
}
