/*
 * Holds the fixed file names, command-line argument text, environment variable names and default
 * values shared across the Gradle source resolver, plus a pattern for matching lock files.
 */
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;

namespace Peldera.SourceResolver.Gradle;

public static class Constants
{
    public const string ManifestFileName = "build.gradle";
    public const string KtsManifestFileName = "build.gradle.kts";
    public const string SettingsFileName = "settings.gradle";
    public const string KtsSettingsFileName = "settings.gradle.kts";
    
    public const string PropertiesFileName = "gradle.properties";
    public const string WrapperJarFileName = "gradle-wrapper.jar";
    public const string WrapperPropertiesFileName = "gradle-wrapper.properties";
    public const string WrapperScriptUnixFileName = "gradlew";
    public const string WrapperScriptWindowsFileName = "gradlew.bat";

    /// <summary>
    /// Format string whose {0} placeholder is filled by a caller through string formatting, after
    /// the quiet, no-daemon and no-parallel switches that always lead the argument list.
    /// </summary>
    public const string GradleDependencyTreeRunArgumentsFormat = "-q --no-daemon --no-parallel {0}";
    /// <summary>
    /// Both switches name a proxy host system property and give it no value.
    /// </summary>
    public const string GradleIgnoreProxyFlags = "-Dhttp.proxyHost -Dhttps.proxyHost";

    public const string Java17HomeVarName = "JAVA_HOME_17";
    public const string Java8HomeVarName = "JAVA_HOME_8";
    public const string JavaHomeVarName = "JAVA_HOME";
    public const int MinGradleVersionForJavaAbove8 = 5;
    public const string VersionGroupKey = "Version";
    public const string SecondaryVersionGroupKey = "SecondaryVersion";

    public const string DefaultTab = "    ";
    public const string BeginBlock = "{";
    public const string EndBlock = "}";
    public const string PackageManager = "Gradle";
    public const string Language = "Java";
    public const string DefaultLanguageVersionFeatureFlagOn = "21";
    public const string DefaultLanguageVersionFeatureFlagOff = "11";

    /// <summary>
    /// Expression-bodied, so every read builds a new ScanFilePattern rather than sharing one
    /// instance.
    /// </summary>
    public static ScanFilePattern LockFilePattern => new ("*.lockfile");
}
