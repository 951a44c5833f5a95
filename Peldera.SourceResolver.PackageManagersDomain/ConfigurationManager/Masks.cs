/*
 * Declares the concrete mask records, each passing its placeholder text, integration name and
 * value transform to the Mask base.
 */
using System;

namespace Peldera.SourceResolver.PackageManagersDomain.ConfigurationManager
{
    public sealed record UsernameMask(string Input, string Name, Func<string, string> Transform) : Mask(Input, Name, Transform);

    public sealed record PasswordMask(string Input, string Name, Func<string, string> Transform) : Mask(Input, Name, Transform);

    public sealed record UrlMask(string Input, string Name, Func<string, string> Transform) : Mask(Input, Name, Transform);

    /// <summary>
    /// EmptyMask ignores its input and always transforms to an empty string.
    /// </summary>
    public sealed record EmptyMask() : Mask(string.Empty, string.Empty, _ => string.Empty);
}
