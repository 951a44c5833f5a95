/*
 * General-purpose fallback template. It only supplies the Common template resource name and keeps
 * all of the base class's parsing and substitution behaviour unchanged.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Abstractions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Gradle.Fallback.Parser;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;

namespace Peldera.SourceResolver.Gradle.Fallback.Templates;

[ExcludeFromCodeCoverage]
public sealed class CommonTemplate : AbstractTemplate
{
    public CommonTemplate(IGradleParserService parserService,
                          IDependenciesCleaner dependenciesCleaner,
                          IFileSystem fileSystem,
                          ICancellationTokenProvider cancellationTokenProvider, 
                          IExtendedLogger logger) : 
        base(parserService, dependenciesCleaner, fileSystem, cancellationTokenProvider, logger)
    {
    }
    
    protected override string TemplateName => "Resources.CommonTemplate.gradle";
}
