/*
 * Minimal data shape of a package manifest with a name and two string-to-string dependency maps,
 * each of which is null when absent.
 */
#region

using System.Collections.Generic;

#endregion

#nullable enable

namespace Peldera.SourceResolver.Bower.Models
{
    public sealed class PackageJsonDto
    {
        public string? Name { get; set; }
        public Dictionary<string, string>? Dependencies { get; set; }
        public Dictionary<string, string>? DevDependencies { get; set; }
    }
}
