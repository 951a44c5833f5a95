/*
 * Builds npm 6 command lines as strings prefixed with the given npm path. The workspaces argument
 * has no effect here, and install commands keep their {0} placeholder unformatted.
 */
using System;

namespace Peldera.SourceResolver.Npm.Services
{
    public sealed class Npm6CommandProvider : INpmCommandProvider
    {
        private const string CommandCreatePackageLockFileFormat = "install --package-lock-only --ignore-scripts {0}";
        /// <summary>
        /// Same as above but with --reg=false added, chosen when the default registry is requested.
        /// </summary>
        private const string CommandCreatePackageLockFileFormatDefaultRegistry = "install --reg=false --package-lock-only --ignore-scripts {0}";

        private const string CommandInstallDependenciesCommandFormat = "install --ignore-scripts {0}";
        private const string CommandInstallDependenciesCommandFormatDefaultRegistry = "install --reg=false --ignore-scripts {0}";
        /// <summary>
        /// ls reads the tree with --package-lock, choosing dev or prod dependencies with --dev or
        /// --prod.
        /// </summary>
        private const string CommandCreateDevDependencyTreeJson = "ls --dev --all --json --package-lock";
        private const string CommandCreateProdDependencyTreeJson = "ls --prod --all --json --package-lock";

        public string BuildPackageLockFileFormatCommand(string npmPath, bool workspaces, bool useDefaultRegistry = false)
        {
            // For example, npmPath "npm" without the default registry gives "npm install
            // --package-lock-only --ignore-scripts {0}".
            return useDefaultRegistry ? $"{npmPath} {CommandCreatePackageLockFileFormatDefaultRegistry}" : $"{npmPath} {CommandCreatePackageLockFileFormat}";
        }

        public string BuildInstallDependenciesCommandFormatCommand(string npmPath, bool workspaces, bool useDefaultRegistry = false)
        {
            return useDefaultRegistry ? $"{npmPath} {CommandInstallDependenciesCommandFormatDefaultRegistry}" : $"{npmPath} {CommandInstallDependenciesCommandFormat}";
        }
        public string BuildDependencyTreeJsonCommand(string npmPath, bool workspaces, bool dev = false)
        {
            // Prod is the default. Passing dev as true switches to the dev tree command.
            return $"{npmPath} {(!dev ? CommandCreateProdDependencyTreeJson : CommandCreateDevDependencyTreeJson)}";
        }
        public string BuildAuditSignaturesCommand(string npmPath)
        {
            // npm 6 has no audit signatures command, so callers must not request it for this
            // provider.
            throw new NotSupportedException("Audit signatures is not supported by npm 6");
        }
    }
}
