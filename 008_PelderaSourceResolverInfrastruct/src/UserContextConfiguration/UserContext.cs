/*
 * Adapts command runs to a given user account. On Windows only the environment is adjusted.
 * Elsewhere the command is wrapped in setpriv so that bash runs it with the account's user and
 * group ids, and the environment is rebuilt around the account's home folder. Off Windows, temp
 * and home paths are also placed under /home/ followed by the user name.
 */
using System.Collections.Generic;
using System.Runtime;
using OSProvider = Peldera.SourceResolver.Infrastructure.OperatingSystem;
using ScanArgs = Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using CommandLine = Peldera.SourceResolver.Infrastructure.CommandLine;
using Peldera.SourceResolver.Infrastructure.Utils;
using System.IO;

namespace Peldera.SourceResolver.Infrastructure.UserContextConfiguration
{
    public sealed class UserContext : IUserContext, CommandLine::ICommandExecutionInterceptor, IUserFileSystem
    {
        private readonly ScanArgs::IScanArguments _scanArguments;

        private readonly OSProvider::IOperatingSystemProvider _operatingSystemProvider;

        public UserContext(
                ushort userId,
                ushort groupId,
                string username,
                ScanArgs::IScanArguments scanArguments,
                OSProvider::IOperatingSystemProvider operatingSystemProvider)
        {
            _scanArguments = scanArguments;

            _operatingSystemProvider = operatingSystemProvider;

            UserId = userId;

            GroupId = groupId;

            Username = username;
        }

        public ushort UserId { get; }

        public ushort GroupId { get; }

        public string Username { get; }
        
        public CommandLine::AdaptedProcessInfo AdaptExecutionParams(
                string processName,
                string args,
                IDictionary<string, string> environmentVariables)
        {
            if (_operatingSystemProvider.IsWindows())
            {
                // The Windows environment starts from an empty dictionary, not from the process
                // environment. Scan and caller variables are then layered on top.
                return new CommandLine::AdaptedProcessInfo(
                    processName,
                    args,
                    new Dictionary<string, string>()
                        .OverrideWithValuesFrom(_scanArguments.EnvironmentVariables)
                        .OverrideWithValuesFrom(environmentVariables));
            }

            // The command is wrapped in bash -c below, so a leading -c is dropped to avoid passing
            // it twice: "-c  make all" becomes "make all".
            if (args.StartsWith("-c"))
            {
                args = args.Substring("-c".Length).Trim();
            }

            var userEnvironmentVariables = GetUserEnvironmentVariables();
            // Scan variables override the account defaults, and the caller's variables override
            // both.
            var adaptedVariables = userEnvironmentVariables
                .OverrideWithValuesFrom(_scanArguments.EnvironmentVariables)
                .OverrideWithValuesFrom(environmentVariables);

            // For example, user 1001, group 1001 and args "make all" give setpriv --reuid 1001
            // --regid 1001 --clear-groups bash -c make all. The --clear-groups option also drops
            // supplementary groups.
            return new CommandLine::AdaptedProcessInfo(
                "setpriv",
                $"--reuid {UserId} --regid {GroupId} --clear-groups bash -c {args}",
                adaptedVariables);
        }

        public string GetTempFilePath()
        {
            // Off Windows this only builds a random name under the account's home folder. Unlike
            // GetTempFileName, no file is created.
            return _operatingSystemProvider.IsWindows()
                ? Path.GetTempFileName()
                : "/home/" + Username + "/" + Path.GetRandomFileName();
        }

        public string GetUserFilePath() {
            return _operatingSystemProvider.IsWindows()
                ? System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile)
                : "/home/" + Username;
        }

        public string GetUserTempPath() { return Path.GetTempPath(); }

        private IDictionary<string, string> GetUserEnvironmentVariables()
        {
            // HOME points at the account's home folder. The other entries are copied from this
            // process and are null when they are unset there.
            return new Dictionary<string, string>
            {
                {"HOME", "/home/" + Username},
                {"PATH", System.Environment.GetEnvironmentVariable("PATH")},
                {"JAVA_HOME", System.Environment.GetEnvironmentVariable("JAVA_HOME")},
                {"KOTLIN_HOME", System.Environment.GetEnvironmentVariable("KOTLIN_HOME")},
                {"ANDROID_HOME", System.Environment.GetEnvironmentVariable("ANDROID_HOME")},
                {"GRADLE_HOME", System.Environment.GetEnvironmentVariable("GRADLE_HOME")},
                {"GIT_TERMINAL_PROMPT", System.Environment.GetEnvironmentVariable("GIT_TERMINAL_PROMPT")},
            };
        }
    }
}
