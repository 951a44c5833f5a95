/*
 * Reads the file at a path into NetRcCredential entries, asynchronously.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Peldera.SourceResolver.Infrastructure.NetRc;

public interface INetRcParser
{
    Task<IEnumerable<NetRcCredential>> Parse(string filePath);
}
