namespace Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

public enum PythonVersion
{
    V2,
    V3
}
