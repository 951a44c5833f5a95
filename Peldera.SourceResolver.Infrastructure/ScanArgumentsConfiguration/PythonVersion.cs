/*
 * Python2 and Python3 are aliases, sharing V2's and V3's values.
 */
namespace Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

public enum PythonVersion
{
    V2,
    V3,
    Python2 = V2,
    Python3 = V3
}
