/*
 * Base class for package-manager failures that carry the failing command, its error and output
 * text, the module type and a status.
 */
using System;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver.PackageManagersDomain.Exceptions;

public abstract class PackageManagerException : Exception
{
    public string Command { get; set; }

    public string Error { get; set; }

    public string Output { get; set; }

    public ResolvingModuleType ResolvingModuleType { get; set; }

    /// <summary>
    /// Subclasses override this to report a more specific status; otherwise a failure counts as
    /// FailedToResolve.
    /// </summary>
    public virtual DependencyResolverStatus Status => DependencyResolverStatus.FailedToResolve;

    protected PackageManagerException(string message, ResolvingModuleType resolvingModuleType, string? command, string? error, string? output) : base(message)
    {
        ResolvingModuleType = resolvingModuleType;
        Command = command;
        Error = error;
        Output = output;
    }
    
    /// <summary>
    /// Leaves Command, Error, Output and ResolvingModuleType at their defaults, so derived
    /// constructors set the module type themselves.
    /// </summary>
    protected PackageManagerException(string message) : base(message) { }
    
    
    /// <summary>
    /// Writes one warning with the exception and its module type and command details as structured
    /// context.
    /// </summary>
    public virtual void Log(IExtendedLogger? logger)
        => logger.Warning(Message, this, new
                                         {
                                             ModuleType = ResolvingModuleType,
                                             Command,
                                             Error,
                                             Output
                                         });
}
