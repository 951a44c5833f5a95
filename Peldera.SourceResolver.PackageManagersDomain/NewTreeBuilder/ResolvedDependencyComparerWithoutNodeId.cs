/*
 * Supplies equality for ResolvedDependencyV2 values based on name, version, the direct,
 * development, plugin and test flags, module type, additional data, children and target
 * frameworks. Children and target frameworks are compared as sets, and GetHashCode sorts both
 * before hashing so the hash agrees with Equals whatever order they are stored in.
 */
using System.Collections.Generic;
using System.Linq;
using Peldera.Infra;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder
{
    public sealed class ResolvedDependencyComparerWithoutNodeId : IEqualityComparer<ResolvedDependencyV2>
    {
        public bool Equals(ResolvedDependencyV2 first, ResolvedDependencyV2 second)
        {
            // If either argument is null the result is false, so two null references are also
            // unequal.
            if (first == null || second == null)
            {
                return false;
            }

            if (first.Children == null || second.Children == null)
            {
                return false;
            }

            // Running Except in both directions compares the children as sets, ignoring order and
            // duplicates, so children [A, A, B] and [B, A] count as equal.
            var firstDiff = first.Children.Except(second.Children);
            var secondDiff = second.Children.Except(first.Children);

            // Null frameworks become empty sets so that SetEquals can run, and these empty sets
            // are assigned back onto the argument objects themselves.
            first.TargetFrameworks ??= new HashSet<string>();
            second.TargetFrameworks ??= new HashSet<string>();
            
            return first.IsDirect == second.IsDirect
                    && first.Id.Name.Equals(second.Id.Name)
                    && first.Id.Version.Equals(second.Id.Version)
                    && first.IsDevelopment == second.IsDevelopment
                    && first.IsPluginDependency == second.IsPluginDependency
                    && first.IsTestDependency == second.IsTestDependency
                    && first.ResolvingModuleType == second.ResolvingModuleType
                    && first.AdditionalData.Equals(second.AdditionalData)
                    && !firstDiff.Any() && !secondDiff.Any()
                    && first.TargetFrameworks.SetEquals(second.TargetFrameworks);
        }

        public int GetHashCode(ResolvedDependencyV2 item)
        {
            Ensure.NotNull(nameof(item), item);

            var hash = new System.HashCode();

            hash.Add(item.Id.Name);
            hash.Add(item.Id.Version);
            hash.Add(item.IsDirect);
            hash.Add(item.IsDevelopment);
            hash.Add(item.IsPluginDependency);
            hash.Add(item.IsTestDependency);
            hash.Add(item.ResolvingModuleType);
            hash.Add(item.AdditionalData);

            // Target frameworks are sorted before hashing so equal sets stored in different
            // order hash the same.
            foreach (var targetFramework in item.TargetFrameworks.EmptyIfNull().OrderBy(t => t, System.StringComparer.Ordinal))
            {
                hash.Add(targetFramework);
            }

            // Only each child's Name and Version feed the hash, and ordering by ToString keeps the
            // result independent of child order.
            foreach (var dependency in item.Children.EmptyIfNull().OrderBy(p => p.ToString()))
            {
                hash.Add(dependency.Name);
                hash.Add(dependency.Version);
            }

            return hash.ToHashCode();
        }
    }
}
