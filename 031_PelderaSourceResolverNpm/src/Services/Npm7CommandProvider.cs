/*
 * Builds npm 7 command lines as strings prefixed with the given npm path. Every install and ls
 * variant passes --legacy-peer-deps, and installs also pass --ignore-scripts. Each builder picks a
 * base command, then, when workspaces is true, replaces it with a matching variant that adds
 * --workspaces=false. Install commands keep their {0} placeholder for the caller.
 */
namespace Peldera.SourceResolver.Npm.Services
{
    public sealed class Npm7CommandProvider : INpmCommandProvider
    {
        private const string CommandCreatePackageLockFileFormat = "install --package-lock-only --legacy-peer-deps --ignore-scripts {0}";
        /// <summary>
        /// The default-registry variants name the public npm registry explicitly with --registry.
        /// </summary>
        private const string CommandCreatePackageLockFileFormatDefaultRegistry = "install --package-lock-only --legacy-peer-deps --ignore-scripts --registry='https://registry.npmjs.org/' {0}";

        private const string CommandInstallDependenciesCommandFormat = "install --legacy-peer-deps --ignore-scripts {0}";
        private const string CommandInstallDependenciesCommandFormatDefaultRegistry = "install --legacy-peer-deps --ignore-scripts --registry='https://registry.npmjs.org/' {0}";
        /// <summary>
        /// ls works from the lock file alone. Dev and prod trees are chosen with --include dev or
        /// --omit dev.
        /// </summary>
        private const string CommandCreateDevDependencyTreeJson = "ls --package-lock-only --legacy-peer-deps --json --all --include dev";
        private const string CommandCreateProdDependencyTreeJson = "ls --package-lock-only --legacy-peer-deps --json --all --omit dev";

        /// <summary>
        /// These variants mirror the ones above with --workspaces=false added.
        /// </summary>
        private const string CommandCreatePackageLockFileFormatWithoutWorkspaces = "install --package-lock-only --legacy-peer-deps --ignore-scripts --workspaces=false {0}";
        private const string CommandCreatePackageLockFileFormatDefaultRegistryWithoutWorkspaces = "install --package-lock-only --legacy-peer-deps --ignore-scripts --registry='https://registry.npmjs.org/' --workspaces=false {0}";

        private const string CommandInstallDependenciesCommandFormatWithoutWorkspaces = "install --legacy-peer-deps --ignore-scripts --workspaces=false {0}";
        private const string CommandInstallDependenciesCommandFormatDefaultRegistryWithoutWorkspaces = "install --legacy-peer-deps --ignore-scripts --registry='https://registry.npmjs.org/' --workspaces=false {0}";
        private const string CommandCreateDevDependencyTreeJsonWithoutWorkspaces = "ls --package-lock-only --legacy-peer-deps --json --all --include dev --workspaces=false";
        private const string CommandCreateProdDependencyTreeJsonWithoutWorkspaces = "ls --package-lock-only --legacy-peer-deps --json --all --omit dev --workspaces=false";
        /// <summary>
        /// Unlike npm 6, npm 7 supports audit signatures.
        /// </summary>
        private const string CommandAuditSignatures = "audit signatures";

        public string BuildPackageLockFileFormatCommand(string npmPath, bool workspaces, bool useDefaultRegistry = false)
        {
            var commandCreatePackageLockFileFormat = useDefaultRegistry ? $"{npmPath} {CommandCreatePackageLockFileFormatDefaultRegistry}" : $"{npmPath} {CommandCreatePackageLockFileFormat}";

            if (workspaces)
            {
                // For example, npmPath "npm", workspaces true and no default registry give "npm
                // install --package-lock-only --legacy-peer-deps --ignore-scripts
                // --workspaces=false {0}".
                commandCreatePackageLockFileFormat = useDefaultRegistry ? $"{npmPath} {CommandCreatePackageLockFileFormatDefaultRegistryWithoutWorkspaces}" : $"{npmPath} {CommandCreatePackageLockFileFormatWithoutWorkspaces}";
            }

            return commandCreatePackageLockFileFormat;
        }

        public string BuildInstallDependenciesCommandFormatCommand(string npmPath, bool workspaces, bool useDefaultRegistry = false)
        {
            var commandInstallDependenciesCommandFormat = useDefaultRegistry ? $"{npmPath} {CommandInstallDependenciesCommandFormatDefaultRegistry}" : $"{npmPath} {CommandInstallDependenciesCommandFormat}";

            if (workspaces)
            {
                // Same rule as the lock-file builder: true for workspaces selects the variant that
                // passes --workspaces=false.
                commandInstallDependenciesCommandFormat = useDefaultRegistry ? $"{npmPath} {CommandInstallDependenciesCommandFormatDefaultRegistryWithoutWorkspaces}" : $"{npmPath} {CommandInstallDependenciesCommandFormatWithoutWorkspaces}";
            }

            return commandInstallDependenciesCommandFormat;
        }

        public string BuildDependencyTreeJsonCommand(string npmPath, bool workspaces, bool dev = false)
        {
            var commandDependencyTreeJson = dev ? $"{npmPath} {CommandCreateDevDependencyTreeJson}" : $"{npmPath} {CommandCreateProdDependencyTreeJson}";

            if (workspaces)
            {
                // For example, dev true with workspaces true gives "npm ls --package-lock-only
                // --legacy-peer-deps --json --all --include dev --workspaces=false".
                commandDependencyTreeJson = dev ? $"{npmPath} {CommandCreateDevDependencyTreeJsonWithoutWorkspaces}" : $"{npmPath} {CommandCreateProdDependencyTreeJsonWithoutWorkspaces}";
            }

            return commandDependencyTreeJson;
        }

        public string BuildAuditSignaturesCommand(string npmPath)
        {
            // This builder takes no workspaces or registry flag, so the command is always the npm
            // path followed by "audit signatures".
            return $"{npmPath} {CommandAuditSignatures}";
        }
    }
}
