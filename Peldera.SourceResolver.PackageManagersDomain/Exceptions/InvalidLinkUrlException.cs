/*
 * Scan failure with a message only, outside the PackageManagerException family.
 */
using System.Diagnostics.CodeAnalysis;

namespace Peldera.SourceResolver.PackageManagersDomain.Exceptions;

public sealed class InvalidLinkUrlException(string message) : Infrastructure.ScanException(message, null)
{
}
