/*
 * Represents one user by id, group and name, and adapts commands and paths to that user. On
 * Windows, commands keep their name and arguments, and paths come from the host. On other systems,
 * commands are wrapped in setpriv, which runs bash under the user's ids with supplementary groups
 * cleared, and home and temp file paths are placed under /home/username.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Peldera.SourceResolver.Infrastructure.CommandLine;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;

namespace Peldera.SourceResolver.Infrastructure.UserContextConfiguration;

public sealed class UserContext : IUserContext, ICommandExecutionInterceptor, IUserFileSystem
{
    private readonly IOperatingSystemProvider _operatingSystemProvider;
    private readonly IScanArguments _scanArguments;

    public UserContext(ushort userId, ushort groupId, string username, IScanArguments scanArguments,
        IOperatingSystemProvider operatingSystemProvider)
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

    public AdaptedProcessInfo AdaptExecutionParams(string processName, string args,
        IDictionary<string, string> environmentVariables)
    {
        if (_operatingSystemProvider.IsWindows())
        {
            // On Windows only the scan and caller variables are applied, not the user variables.
            return new AdaptedProcessInfo(processName, args,
                new Dictionary<string, string>().OverrideWithValuesFrom(_scanArguments.EnvironmentVariables)
                    .OverrideWithValuesFrom(environmentVariables));
        }

        // A leading -c is stripped because the wrapper below adds its own bash -c. Example: "-c
        // npm install" becomes "npm install".
        if (args.StartsWith("-c"))
        {
            args = args.Substring("-c".Length).Trim();
        }
        
        // Example: with user 1001, group 1001 and args ls, this runs setpriv --reuid 1001 --regid
        // 1001 --clear-groups bash -c ls. The environment starts from the small user set, then
        // scan variables, then caller variables, with later ones winning.
        return new AdaptedProcessInfo("setpriv",
            $"--reuid {UserId} --regid {GroupId} --clear-groups bash -c {args}",
            GetUserEnvironmentVariables().OverrideWithValuesFrom(_scanArguments.EnvironmentVariables)
                .OverrideWithValuesFrom(environmentVariables));
    }

    public string GetTempFilePath()
    {
        // On Windows the file is created by Path.GetTempFileName; elsewhere only a random name
        // under the user's home is returned, and no file is created.
        return _operatingSystemProvider.IsWindows()
            ? Path.GetTempFileName()
            : $"/home/{Username}/{Path.GetRandomFileName()}";
    }

    public string GetUserFilePath()
    {
        return _operatingSystemProvider.IsWindows()
            ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
            : $"/home/{Username}";
    }

    public string GetUserTempPath()
    {
        // Unlike the temp file path, this returns the host temp folder on every system.
        return Path.GetTempPath();
    }

    private IDictionary<string, string> GetUserEnvironmentVariables()
    {
        // Only these variables are taken from the current process, and HOME is pointed at the
        // user's home; any that are unset in the process get a null value.
        return new Dictionary<string, string>
        {
            ["HOME"] = $"/home/{Username}",
            ["PATH"] = Environment.GetEnvironmentVariable("PATH"),
            ["JAVA_HOME"] = Environment.GetEnvironmentVariable("JAVA_HOME"),
            ["KOTLIN_HOME"] = Environment.GetEnvironmentVariable("KOTLIN_HOME"),
            ["ANDROID_HOME"] = Environment.GetEnvironmentVariable("ANDROID_HOME"),
            ["GRADLE_HOME"] = Environment.GetEnvironmentVariable("GRADLE_HOME"),
            ["GIT_TERMINAL_PROMPT"] = Environment.GetEnvironmentVariable("GIT_TERMINAL_PROMPT")
        };
    }
}
