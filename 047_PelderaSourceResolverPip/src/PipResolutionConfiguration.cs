/*
 * Declares which files the pip resolver handles: requirements files matching a comma-separated
 * list of name patterns. It ties them to the pip dependency type and to the resolver's
 * registration name.
 */
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Pip;

 internal sealed class PipResolutionConfiguration : IResolutionConfiguration
 {
     /// <summary>
     /// This is a public static field, so the options analyzer filters files with exactly the list
     /// this configuration reports.
     /// </summary>
     public static readonly ScanFilePattern PipRequirementsScanPattern = new ScanFilePattern("requirements.txt,requirements-*.txt,requirement.txt,requirement-*.txt");
     private const string RequirementsFileName = "requirements.txt,requirements-*.txt,requirement.txt,requirement-*.txt";
 
     public ScanFilePattern SupportedFilePatterns => PipRequirementsScanPattern;
     public Infrastructure.DependencyType DependencyType => Infrastructure.DependencyType.Pip;
     public string DependencyResolver => "PipDependencyResolver";
 }
