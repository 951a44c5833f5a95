/*
 * Defines the fixed set of container environments a command can run in, each a shared instance
 * whose Value is an image reference "name:tag" and whose Key is the dependency type text.
 * Subclasses supply memory and CPU strings, and the Get methods replace empty ones with defaults.
 * Image and container names are derived by splitting Value at ':'. The implicit and explicit
 * string conversions carry an environment as "Env@Key@Value" text and map it back to the same
 * static instance using only the Env segment.
 */
using Peldera.SourceResolver.Infrastructure;
using System;
using System.Linq;
using System.Diagnostics.CodeAnalysis;

namespace Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;


public abstract class ExecutionEnvironment : Enumeration
{
    /// <summary>
    /// Values carry a unit suffix such as "200Mi" or "500m"; an empty string selects the default in
    /// the matching Get method.
    /// </summary>
    protected abstract string MemoryRequest { get; }
    protected abstract string MemoryLimit { get; }
    protected abstract string CpuRequest { get; }
    
    
    /// <summary>
    /// Static readonly fields initialise in textual order, and the explicit conversion hands back
    /// these same instances; the boolean argument becomes AllocateEnvironment, e.g. GoModules true,
    /// GradleJdk21 false.
    /// </summary>
    public static readonly ExecutionEnvironment Bower = new ExecutionEnvironments.Bower.Bower();
    public static readonly ExecutionEnvironment CocoaPods = new ExecutionEnvironments.CocoaPods.CocoaPods(true);
    public static readonly ExecutionEnvironment Composer = new ExecutionEnvironments.Composer.Composer();
    public static readonly ExecutionEnvironment Cpan = new ExecutionEnvironments.Cpan.Cpan();
    public static readonly ExecutionEnvironment GoModules = new ExecutionEnvironments.GoModules.GoModules(true);
    public static readonly ExecutionEnvironment GradleJdk8 = new ExecutionEnvironments.Gradle.GradleJdk8();
    public static readonly ExecutionEnvironment GradleJdk11 = new ExecutionEnvironments.Gradle.GradleJdk11(true);
    public static readonly ExecutionEnvironment GradleJdk17 = new ExecutionEnvironments.Gradle.GradleJdk17();
    public static readonly ExecutionEnvironment GradleJdk21 = new ExecutionEnvironments.Gradle.GradleJdk21(false);
    public static readonly ExecutionEnvironment Ivy = new ExecutionEnvironments.Ivy.Ivy();
    public static readonly ExecutionEnvironment Maven = new ExecutionEnvironments.Maven.Maven(true);
    public static readonly ExecutionEnvironment NugetDotnet8 = new ExecutionEnvironments.Nuget.NugetDotnet8(true);
    public static readonly ExecutionEnvironment NugetDotnet9 = new ExecutionEnvironments.Nuget.NugetDotnet9(true);
    public static readonly ExecutionEnvironment Lerna = new ExecutionEnvironments.Npm.Lerna(false);
    public static readonly ExecutionEnvironment Npm6 = new ExecutionEnvironments.Npm.Npm6(false);
    public static readonly ExecutionEnvironment Npm7 = new ExecutionEnvironments.Npm.Npm7(true);
    public static readonly ExecutionEnvironment PipPython27 = new ExecutionEnvironments.Python.PipPython27();
    public static readonly ExecutionEnvironment PipPython311 = new ExecutionEnvironments.Python.PipPython311(true);
    public static readonly ExecutionEnvironment PipPython312 = new ExecutionEnvironments.Python.PipPython312(false);
    public static readonly ExecutionEnvironment PipPython313 = new ExecutionEnvironments.Python.PipPython313(false);
    public static readonly ExecutionEnvironment PoetryPython311 = new ExecutionEnvironments.Poetry.PoetryPython311();
    public static readonly ExecutionEnvironment PoetryPython312 = new ExecutionEnvironments.Poetry.PoetryPython312();
    public static readonly ExecutionEnvironment PoetryPython313 = new ExecutionEnvironments.Poetry.PoetryPython313();
    public static readonly ExecutionEnvironment RubyGems = new ExecutionEnvironments.RubyGems.RubyGems();
    public static readonly ExecutionEnvironment Sbt = new ExecutionEnvironments.Sbt.Sbt();
    public static readonly ExecutionEnvironment SwiftPm = new ExecutionEnvironments.SwiftPm.SwiftPm();
    public static readonly ExecutionEnvironment Yarn = new ExecutionEnvironments.Yarn.Yarn();
    /// <summary>
    /// With no value given, Value becomes empty, so GetImage returns an empty pair and the resource
    /// getters return 200Mi, 3Gi and 200m; it is also what unknown names convert to.
    /// </summary>
    public static readonly ExecutionEnvironment Default = new DefaultConfiguration("none","none");


    /// <summary>
    /// Only the four-parameter constructor assigns this; instances built through the other
    /// constructors keep false.
    /// </summary>
    public bool AllocateEnvironment { get; }

    /// <summary>
    /// A null value is turned into an empty string, so the Value-splitting methods never call Split
    /// on null.
    /// </summary>
    protected ExecutionEnvironment(string env, string key, string value = null) : base(env, key, value ?? string.Empty)
    {
    }

    /// <summary>
    /// With exactly three arguments C# picks this overload over the one that takes a flag, because
    /// it needs no default filled in, so AllocateEnvironment stays false.
    /// </summary>
    protected ExecutionEnvironment(string env, DependencyType dependencyType, string value = "") : base(env, dependencyType.ToString(), value)
    {
    }
    
    protected ExecutionEnvironment(string env, DependencyType dependencyType, string value = "", bool allocateEnvironment = false) : base(env, dependencyType.ToString(), value)
    {
        AllocateEnvironment = allocateEnvironment;
    }


    /// <summary>
    /// Joins with a single slash and no trimming, so "reg" gives "reg/cx-maven-cli:aaadb0d" and
    /// "reg/" would give a double slash.
    /// </summary>
    public string GetDefaultImage(string baseUrl)
    {
        return baseUrl + "/" + Value;
    }

    public string GetContainerName()
    {
        // Split returns at least one element, so this is the text before the first ':' or the
        // whole Value when there is none: "cx-maven-cli:aaadb0d" gives "cx-maven-cli".
        var index = Value.Split(':').FirstOrDefault() ?? Value;
        return index ?? string.Empty;
    }

    public string GetContainerName(string prefix, string internalExecutionId)
    {
        // Prefix "p-" and id "42" on Maven give "p-cx-maven-cli-42"; the prefix and id are not
        // lowercased.
        return prefix + GetContainerName().ToLower() + "-" + internalExecutionId;
    }
    
    public string GetMemoryRequest()
    {
        // An override of " 165Mi " is returned as "165Mi"; an empty override yields "200Mi".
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
    
    public (string name, string tag) GetImage()
    {
        var split = Value.Split(':');
        
        // Only a Value with exactly one colon splits into name and tag; zero colons or two or more
        // (such as a host:port prefix) give an empty pair.
        if (split.Length == 2)
        {
            return (split[0], split[1]);
        }
        
        return (string.Empty, string.Empty);
    }

    /// <summary>
    /// The middle segment is the dependency type, e.g. PipPython311 gives
    /// "PipPython311@PipPython27@cx-pip-python311-cli:fb1e8be".
    /// </summary>
    public static implicit operator string(ExecutionEnvironment executionEnvironment)
    {
        //First element displayed is Environment
        return $"{executionEnvironment.Env}@{executionEnvironment.Key}@{executionEnvironment.Value}";
    }
    
    public static explicit operator ExecutionEnvironment(string s)
    {
        //first element is the environment
        var environment = s.Split("@")[0];
        // The match on the first segment is exact and case-sensitive; any other text, including an
        // empty string, maps to Default. A new environment therefore needs both a static field and
        // an arm here, or it comes back as Default.
        var result = environment switch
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
            "Ivy" => Ivy,
            "Maven" => Maven,
            "NugetDotnet8" => NugetDotnet8,
            "NugetDotnet9" => NugetDotnet9,
            "Lerna" => Lerna,
            "Npm6" => Npm6,
            "Npm7" => Npm7,
            "PipPython27" => PipPython27,
            "PipPython311" => PipPython311,
            "PipPython312" => PipPython312,
            "PipPython313" => PipPython313,
            "PoetryPython311" => PoetryPython311,
            "PoetryPython312" => PoetryPython312,
            "PoetryPython313" => PoetryPython313,
            "RubyGems" => RubyGems,
            "Sbt" => Sbt,
            "SwiftPm" => SwiftPm,
            "Yarn" => Yarn,
            _ => Default
        };
        return result;
    }
}
