/*
 * Holds the pip manifest file names, the proxy variable name and two default Python version
 * strings. It builds two scan patterns from them: one for requirements files, including their
 * dash-suffixed wildcard forms, and one for the three setuptools manifests.
 */
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;

namespace Peldera.SourceResolver.Pip;

public static class Constants
{
    /// <summary>
    /// Four patterns sit in one comma-separated string, and the requirements scan pattern below
    /// receives that string whole as a single argument.
    /// </summary>
    public const string RequirementsFileName = "requirements.txt,requirements-*.txt,requirement.txt,requirement-*.txt";
    public const string PyProjectTomlFile = "pyproject.toml";
    public const string SetupCfgFile = "setup.cfg";
    public const string SetupPyFile = "setup.py";
    public const string ProxyEnvVarName = "https_proxy";
    public const string DefaultLanguageVersionFeatureFlagOn = "3.13";
    public const string DefaultLanguageVersionFeatureFlagOff = "3.11";
    public static readonly ScanFilePattern PipRequirementsScanPattern = new(RequirementsFileName);
    public static readonly ScanFilePattern PipSetupToolsScanPattern = new(PyProjectTomlFile, SetupCfgFile, SetupPyFile);
}
