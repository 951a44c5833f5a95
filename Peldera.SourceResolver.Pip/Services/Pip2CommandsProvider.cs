/*
 * Builds the shell command strings for the Python 2 pip tool: an installation check, virtualenv
 * creation, installing one requirement or a requirements file, and installing and running
 * pipdeptree. Each command that runs inside the virtual environment is prefixed with that
 * environment's activation script.
 */
using System;
using System.Text;

namespace Peldera.SourceResolver.Pip.Services
{
    public sealed class Pip2CommandsProvider : IPipServiceCommandsProvider
    {
        private const string InstallCommandFormat = "python -m pip install {0} {1}";
        private const string InstallFileCommand = "python -m pip install -r {0}";

        /// <summary>
        /// Linux uses 'source &lt;env&gt;/bin/activate', and every other platform gets the
        /// Windows-style '&lt;env&gt;\Scripts\activate'. In both shells, &amp;&amp; runs the
        /// command only if activation succeeds.
        /// </summary>
        private string CombineCommandWithActivation(string envName, string command)
        {
            return Infrastructure.Utils.OperatingSystem.IsLinux()
                ? "source " + envName + "/bin/activate && " + command
                : $"{envName}\\Scripts\\activate && " + command;
        }

        /// <summary>
        /// On Linux, wraps the value in single quotes and rewrites each embedded quote as '\'', so
        /// a'b becomes 'a'\''b'. Elsewhere, puts '^' before each cmd metacharacter, so pkg&gt;=1.0
        /// becomes pkg^&gt;=1.0.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            if (Infrastructure.Utils.OperatingSystem.IsLinux())
            {
                return "'" + value.Replace("'", "'\\''") + "'";
            }

            var builder = new StringBuilder(value.Length);
            foreach (var character in value)
            {
                if ("&|<>^()%\"!".IndexOf(character) >= 0)
                {
                    builder.Append('^');
                }

                builder.Append(character);
            }

            return builder.ToString();
        }

        public string BuildInstallationTestCommand()
        {
            return "pip -V";
        }

        public string BuildCreateVirtualEnvCommand(string envName)
        {
            return "python -m virtualenv " + envName;
        }

        public string BuildInstallRequirementCommand(
            string envName,
            string requirementId,
            IPipExtraArgumentsProvider extraArgumentsProvider)
        {
            // {0} receives the index arguments, which may be empty, and {1} receives the quoted
            // requirement.
            var formatCommand = string.Format(InstallCommandFormat, extraArgumentsProvider.GetArguments(), QuoteArgument(requirementId));

            return CombineCommandWithActivation(envName, formatCommand);
        }

        public string BuildInstallRequirementFileCommand(string envName, string requirementsFile)
        {
            var formatCommand = string.Format(InstallFileCommand, requirementsFile);

            return CombineCommandWithActivation(envName, formatCommand);
        }

        public string BuildInstallDependencyTreeCommand(string envName)
        {
            return CombineCommandWithActivation(envName, "python -m pip install pipdeptree");
        }

        public string BuildResolveDependenciesCommand(string envName)
        {
            // The -e option leaves pipdeptree, setuptools and wheel out of the printed tree.
            return CombineCommandWithActivation(envName, "python -m pipdeptree -e pipdeptree,setuptools,wheel");
        }
    }
}
