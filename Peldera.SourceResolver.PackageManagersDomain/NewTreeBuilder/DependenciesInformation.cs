/*
 * Records one package's name and version, the Guid ids of its children, and a direct flag that
 * starts false and can only be switched on through SetAsDirect.
 */
using System;
using System.Collections.Generic;

namespace Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder
{
    public sealed class DependenciesInformation
    {
        public string Name { get; }

        public string Version { get; }

        public bool IsDirect { get; private set; }

        public HashSet<Guid> Children { get; }

        public void SetAsDirect()
        {
            IsDirect = true;
        }

        public DependenciesInformation(string name, string version)
        {
            Name = name;
            Version = version;
            Children = new HashSet<Guid>();
            IsDirect = false;
        }
    }
}
