/*
 * An abstract record that pairs an input string and a name with a string-to-string transform
 * function.
 */
using System;

namespace Peldera.SourceResolver.PackageManagersDomain.ConfigurationManager
{
    public abstract record Mask(string Input, string Name, Func<string, string> Transform);
}
