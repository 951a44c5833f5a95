/*
 * Builds the same set of shell command strings as the Python 2 provider, but for Python 3. Each
 * command runs through the interpreter name chosen in the constructor, and the installation check
 * uses pip3. Commands meant for the virtual environment are prefixed with its activation script.
 */
using System;
using System.Text;

namespace Peldera.SourceResolver.Pip.Services
{
    public sealed class Pip3CommandsProvider : IPipServiceCommandsProvider
    {
        private const string InstallCommandFormat = "{0} -m pip install {1} {2}";
        private const string InstallFileCommand = "{0} -m pip install -r {1}";
        /// <summary>
        /// Set once per instance: python on Windows and python3 on every other platform.
        /// </summary>
        private readonly string _python3Executable;

        public Pip3CommandsProvider()
        {
            _python3Executable = Infrastructure.Utils.OperatingSystem.IsWindows() ? "python" : "python3";
        }

        /// <summary>
        /// Activation is chosen by IsLinux, while the interpreter name is chosen by IsWindows. On
        /// Linux the form is 'source &lt;env&gt;/bin/activate &amp;&amp; cmd', and otherwise it is
        /// '&lt;env&gt;\Scripts\activate &amp;&amp; cmd'.
        /// </summary>
        private static string CombineCommandWithActivation(string envName, string command)
        {
            return Infrastructure.Utils.OperatingSystem.IsLinux()
                ? "source " + envName + "/bin/activate && " + command
                : $"{envName}\\Scripts\\activate && " + command;
        }

        /// <summary>
        /// On Linux, single-quotes the value and turns each inner ' into '\''. On other platforms,
        /// puts '^' before each cmd metacharacter, so a&amp;b becomes a^&amp;b.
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
            // Runs without activation, so it checks the pip3 found outside any virtual
            // environment.
            return "pip3 -V";
        }

        public string BuildCreateVirtualEnvCommand(string envName)
        {
            return _python3Executable + " -m virtualenv " + envName;
        }

        public string BuildInstallRequirementCommand(
            string envName,
            string requirementId,
            IPipExtraArgumentsProvider extraArgumentsProvider)
        {
            // When there are no index arguments, this leaves a double space between install and
            // the requirement, which shell argument splitting ignores.
            var formatCommand = string.Format(InstallCommandFormat, _python3Executable, extraArgumentsProvider.GetArguments(), QuoteArgument(requirementId));

            return CombineCommandWithActivation(envName, formatCommand);
        }

        public string BuildInstallRequirementFileCommand(string envName, string requirementsFile)
        {
            var formatCommand = string.Format(InstallFileCommand, _python3Executable, requirementsFile);

            return CombineCommandWithActivation(envName, formatCommand);
        }

        public string BuildInstallDependencyTreeCommand(string envName)
        {
            return CombineCommandWithActivation(envName, _python3Executable + " -m pip install pipdeptree");
        }

        public string BuildResolveDependenciesCommand(string envName)
        {
            return CombineCommandWithActivation(envName, _python3Executable + " -m pipdeptree -e pipdeptree,setuptools,wheel");
        }
    }
}
