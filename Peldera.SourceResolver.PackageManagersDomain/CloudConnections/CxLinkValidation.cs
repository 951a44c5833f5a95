/*
 * Rejects text that contains a link URL of one fixed host shape by throwing
 * InvalidLinkUrlException. The two methods run the same check and differ only in whether the
 * message names a file path or an integration.
 */
using System.Text.RegularExpressions;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;

namespace Peldera.SourceResolver.PackageManagersDomain.CloudConnections;

public static class CxLinkValidation
{
    /// <summary>
    /// The pattern is unanchored and case-sensitive, so it matches anywhere in the input. A
    /// lowercase scheme, "://", one lowercase alphanumeric label and the fixed suffix is rejected,
    /// while an uppercase label passes.
    /// </summary>
    private static readonly Regex InvalidCxLinkUrlValidation = new Regex("[a-z]+:\\/\\/[a-z0-9]+\\.zrok\\.cx", RegexOptions.Compiled);

    public static void MatchInvalidUrlInFile(string path, string input)
    {
        if (InvalidCxLinkUrlValidation.IsMatch(input))
        {
            throw new InvalidLinkUrlException($"File '{path}' contains invalid Belvelio Link reference URL. Please change the Scan Link.");
        }
    }
    
    public static void MatchInvalidUrlInIntegration(string name, string input)
    {
        if (InvalidCxLinkUrlValidation.IsMatch(input))
        {
            throw new InvalidLinkUrlException($"Integration '{name}' contains invalid Belvelio Link URL. Please use the CxLink URL on integration configuration.");        
        }
    }
}
