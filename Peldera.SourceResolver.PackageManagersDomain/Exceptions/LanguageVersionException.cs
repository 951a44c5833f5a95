/*
 * Package-manager failure tied to a particular language; the language is kept alongside the
 * command details and added to the logged context.
 */
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver.PackageManagersDomain.Exceptions;

public sealed class LanguageVersionException : PackageManagerException
{
    /// <summary>
    /// Language is stored only here and is read only by Log.
    /// </summary>
    private readonly string _language;

    public LanguageVersionException(string message, ResolvingModuleType resolvingModuleType, string language, string command, string error, string output)
        : base(message, resolvingModuleType, command, error, output)
    {
        _language = language;
    }

    /// <summary>
    /// Logs the same warning context as the base class, with the language field added next to the
    /// module type.
    /// </summary>
    public override void Log(IExtendedLogger? logger)
        => logger.Warning(Message, this, new
                                         {
                                             ModuleType = ResolvingModuleType,
                                             Language = _language,
                                             Command,
                                             Error,
                                             Output
                                         });
}
