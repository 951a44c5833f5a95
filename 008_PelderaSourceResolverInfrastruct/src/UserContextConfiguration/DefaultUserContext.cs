/*
 * Describes the process's own account as root and adapts command runs without switching user. The
 * command name and arguments pass through unchanged; only the environment is merged.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime;
using OSProvider = Peldera.SourceResolver.Infrastructure.OperatingSystem;
using ScanArgs = Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using CommandLine = Peldera.SourceResolver.Infrastructure.CommandLine;
using Peldera.SourceResolver.Infrastructure.Utils;

namespace Peldera.SourceResolver.Infrastructure.UserContextConfiguration {

    public sealed class DefaultUserContext : IUserContext, CommandLine::ICommandExecutionInterceptor, IUserFileSystem
    {
        private readonly ScanArgs::IScanArguments _scanArguments;

        private readonly OSProvider::IOperatingSystemProvider _operatingSystemProvider;

        public DefaultUserContext(ScanArgs::IScanArguments scanArguments,
                OSProvider::IOperatingSystemProvider operatingSystemProvider)
        {
            _scanArguments = scanArguments;

            _operatingSystemProvider = operatingSystemProvider;
        }

        /// <summary>
        /// Root to reflect usage in command line context
        /// </summary>
        public ushort UserId => 0;

        public string Username => "root";

        /// <summary>
        /// Path.GetTempFileName creates an empty file in the system temp folder and returns its
        /// path.
        /// </summary>
        public string GetTempFilePath() { return Path.GetTempFileName(); }

        /// <summary>
        /// Windows returns the user profile folder. Elsewhere the name is always root, so the
        /// result is /root.
        /// </summary>
        public string GetUserFilePath() {
            return _operatingSystemProvider.IsWindows()
                ? System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile)
                : (Username == "root" ? "/root" : "/home/" + Username);
        }

        public string GetUserTempPath() { return Path.GetTempPath(); }

        private static IDictionary<string, string> GetDefaultEnvironmentVariables()
        {
            // Builds a new dictionary, so later overrides never touch the real process
            // environment.
            return System.Environment.GetEnvironmentVariables()
                    .Cast<System.Collections.DictionaryEntry>()
                    .ToDictionary(entry => (string) entry.Key, entry => (string) entry.Value);
        }

        public CommandLine::AdaptedProcessInfo AdaptExecutionParams(
                string processName,
                string processArgs,
                IDictionary<string, string> environmentVariables)
        {
            // Later sources win: first the process environment, then the scan's variables, then
            // the caller's. A PATH set in the scan arguments replaces the process PATH, and a
            // caller's PATH replaces both.
            var adaptedEnvironmentVariables = GetDefaultEnvironmentVariables()
                .OverrideWithValuesFrom(_scanArguments.EnvironmentVariables)
                .OverrideWithValuesFrom(environmentVariables);

            return new CommandLine::AdaptedProcessInfo(processName, processArgs, adaptedEnvironmentVariables);
        }
    }
}
