using System.Collections.Generic;
using MediatR;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.PackageManagersDomain.CrossPMCommunication;

/// <summary>
/// Api request for Native Maven
/// </summary>
public sealed class NativeMavenApiRequest : IRequest<IEnumerable<DependencyResolutionResult>>
{
    /// <summary>
    /// Directory path to the source code 
    /// </summary>
    public string WorkingDirectory { get; }

    /// <summary>
    /// Maven build configuration file path
    /// </summary>
    public string ManifestFile { get; }

    /// <summary>
    ///  <see cref="ResolvingModuleType"/>
    /// </summary>
    public ResolvingModuleType ResolvingModuleType { get; }
    
    /// <summary>
    /// Api constructor for Native Maven
    /// </summary>
    /// <param name="workingDirectory">Directory path to the source code</param>
    /// <param name="resolvingModuleType">Enum value representing resolving module type</param>
    public NativeMavenApiRequest(string workingDirectory, ResolvingModuleType resolvingModuleType)
    {
        WorkingDirectory = workingDirectory;
        ManifestFile = "pom.xml";
        ResolvingModuleType = resolvingModuleType;
    }
}
