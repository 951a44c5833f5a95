/*
 * Scan failure with a message only, outside the PackageManagerException family.
 */
using System.Diagnostics.CodeAnalysis;

namespace Peldera.SourceResolver.PackageManagersDomain.Exceptions;

public sealed class InvalidLanguageVersionException(string message) : Infrastructure.ScanException(message, null)
{
}
