/*
 * Holds one shared instance per build-tool environment and exposes each one's container image and
 * resource settings. Through the Enumeration base, each instance stores its name as Env, its
 * dependency type or a plain key as Key, and an image "name:tag" as Value. Subclasses supply
 * memory and CPU figures, and the getters fill in defaults where an override is empty. Instances
 * travel as "Env@Key@Value" strings and come back through the explicit cast, which looks up the
 * shared instance by the first segment rather than rebuilding one from the string.
 */
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.Gradle;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.Npm;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.Nuget;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.Python;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.Poetry;

namespace Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;

public abstract class ExecutionEnvironment : Infrastructure.Enumeration
{
    public static readonly ExecutionEnvironment Bower = new Bower.Bower();
    public static readonly ExecutionEnvironment CocoaPods = new CocoaPods.CocoaPods(true);
    public static readonly ExecutionEnvironment Composer = new Composer.Composer();
    public static readonly ExecutionEnvironment Cpan = new Cpan.Cpan();
    public static readonly ExecutionEnvironment GoModules = new GoModules.GoModules(true);
    public static readonly ExecutionEnvironment GradleJdk8 = new GradleJdk8();
    public static readonly ExecutionEnvironment GradleJdk11 = new GradleJdk11(true);
    public static readonly ExecutionEnvironment GradleJdk17 = new GradleJdk17();
    public static readonly ExecutionEnvironment GradleJdk21 = new GradleJdk21();
    public static readonly ExecutionEnvironment GradleJdk25 = new GradleJdk25();
    public static readonly ExecutionEnvironment Ivy = new Ivy.Ivy();
    public static readonly ExecutionEnvironment Maven = new Maven.Maven(true);
    public static readonly ExecutionEnvironment NugetDotnet8 = new NugetDotnet8(true);
    public static readonly ExecutionEnvironment NugetDotnet9 = new NugetDotnet9(true);
    public static readonly ExecutionEnvironment NugetDotnet10 = new NugetDotnet10();
    public static readonly ExecutionEnvironment Lerna = new Lerna();
    public static readonly ExecutionEnvironment Npm6 = new Npm6();
    public static readonly ExecutionEnvironment Npm7 = new Npm7(true);
    public static readonly ExecutionEnvironment PipPython27 = new PipPython27();
    public static readonly ExecutionEnvironment PipPython311 = new PipPython311(true);
    public static readonly ExecutionEnvironment PipPython312 = new PipPython312();
    public static readonly ExecutionEnvironment PipPython313 = new PipPython313();
    public static readonly ExecutionEnvironment PipPython314 = new PipPython314();
    public static readonly ExecutionEnvironment PoetryPython311 = new PoetryPython311();
    public static readonly ExecutionEnvironment PoetryPython312 = new PoetryPython312();
    public static readonly ExecutionEnvironment PoetryPython313 = new PoetryPython313();
    public static readonly ExecutionEnvironment PoetryPython314 = new PoetryPython314();
    public static readonly ExecutionEnvironment RubyGems = new RubyGems.RubyGems();
    public static readonly ExecutionEnvironment Sbt = new Sbt.Sbt();
    public static readonly ExecutionEnvironment SwiftPm = new SwiftPm.SwiftPm();
    public static readonly ExecutionEnvironment Yarn = new Yarn.Yarn();
    /// <summary>
    /// Result of the explicit cast for any unknown name; its Env "none" has no case there, so a
    /// round trip of this instance also lands back here.
    /// </summary>
    public static readonly ExecutionEnvironment Default = new DefaultConfiguration("none", "none", null);

    /// <summary>
    /// Quantity strings such as "420Mi" or "600m"; an override may return an empty string to take
    /// the matching getter's default.
    /// </summary>
    protected abstract string MemoryRequest { get; }
    protected abstract string MemoryLimit { get; }
    protected abstract string CpuRequest { get; }
    
    /// <summary>
    /// Set only through the dependency-type constructor; the key/value constructor leaves it false.
    /// Among the shared instances, CocoaPods, GoModules, GradleJdk11, Maven, NugetDotnet8,
    /// NugetDotnet9, Npm7 and PipPython311 pass true.
    /// </summary>
    public bool AllocateEnvironment { get; }

    /// <summary>
    /// Used for configurations without a dependency type; a null value is replaced with an empty
    /// string, so Value is never null from this path.
    /// </summary>
    protected ExecutionEnvironment(string env, string key, string? value = null) : base(env, key, value ?? string.Empty)
    {
    }

    /// <summary>
    /// The dependency type's enum name becomes Key and imageName becomes Value; for example Maven
    /// yields Env "Maven", Key "Maven" and Value "cx-maven-cli:aaadb0d".
    /// </summary>
    protected ExecutionEnvironment(string executionEnvironment, Infrastructure.DependencyType dependencyType, string imageName = "",
        bool allocateEnvironment = false) :
        base(executionEnvironment, dependencyType.ToString(), imageName)
    {
        AllocateEnvironment = allocateEnvironment;
    }

    /// <summary>
    /// Prefixes the image reference with a registry base and one slash: base "reg" gives
    /// "reg/cx-yarn-cli:a8ce155". Nothing is trimmed, so a base already ending in "/" produces a
    /// double slash.
    /// </summary>
    public string GetDefaultImage(string baseUrl)
    {
        return $"{baseUrl}/{Value}";
    }

    /// <summary>
    /// Each getter returns its fixed default when the override is null or empty and otherwise the
    /// trimmed override; the defaults are 200Mi here, 3Gi for the limit and 200m for CPU.
    /// </summary>
    public string GetMemoryRequest()
    {
        return string.IsNullOrEmpty(MemoryRequest) ? "200Mi" : MemoryRequest.Trim();
    }

    public string GetMemoryLimit()
    {
        return string.IsNullOrEmpty(MemoryLimit) ? "3Gi" : MemoryLimit.Trim();
    }

    public string GetCpuRequest()
    {
        return string.IsNullOrEmpty(CpuRequest) ? "200m" : CpuRequest.Trim();
    }

    /// <summary>
    /// Splits Value at ':' into name and tag, so "cx-ivy-cli:406201d" gives ("cx-ivy-cli",
    /// "406201d"). Any value without exactly one colon, such as one carrying a registry port,
    /// yields two empty strings.
    /// </summary>
    public (string imageName, string imageTag) GetImage()
    {
        var parts = Value.Split(':');
        return parts.Length == 2 ? (parts[0], parts[1]) : (string.Empty, string.Empty);
    }

    /// <summary>
    /// Serialises as Env@Key@Value, for example "Npm7@Npm@cx-npm-cli:7939b56"; the explicit cast
    /// reads back only the part before the first '@'.
    /// </summary>
    public static implicit operator string(ExecutionEnvironment executionEnvironment) =>
        $"{executionEnvironment.Env}@{executionEnvironment.Key}@{executionEnvironment.Value}";

    /// <summary>
    /// Matches the first '@' segment against each shared instance's Env and returns that same
    /// object, so Key, Value and AllocateEnvironment come from the static field, not from the
    /// string. Unknown or empty names give Default, and a null string throws on Split. A new
    /// environment needs both a static field and a case here, or it round-trips to Default.
    /// </summary>
    public static explicit operator ExecutionEnvironment(string s) =>
        s.Split("@")[0] switch
        {
            "Bower" => Bower,
            "CocoaPods" => CocoaPods,
            "Composer" => Composer,
            "Cpan" => Cpan,
            "GoModules" => GoModules,
            "GradleJdk8" => GradleJdk8,
            "GradleJdk11" => GradleJdk11,
            "GradleJdk17" => GradleJdk17,
            "GradleJdk21" => GradleJdk21,
            "GradleJdk25" => GradleJdk25,
            "Ivy" => Ivy,
            "Maven" => Maven,
            "NugetDotnet8" => NugetDotnet8,
            "NugetDotnet9" => NugetDotnet9,
            "NugetDotnet10" => NugetDotnet10,
            "Lerna" => Lerna,
            "Npm6" => Npm6,
            "Npm7" => Npm7,
            "PipPython27" => PipPython27,
            "PipPython311" => PipPython311,
            "PipPython312" => PipPython312,
            "PipPython313" => PipPython313,
            "PipPython314" => PipPython314,
            "PoetryPython311" => PoetryPython311,
            "PoetryPython312" => PoetryPython312,
            "PoetryPython313" => PoetryPython313,
            "PoetryPython314" => PoetryPython314,
            "RubyGems" => RubyGems,
            "Sbt" => Sbt,
            "SwiftPm" => SwiftPm,
            "Yarn" => Yarn,
            _ => Default,
        };
}
