/*
 * Represents a given account, identified by numeric user and group ids and a username, that child
 * processes should run as. On Windows, AdaptExecutionParams keeps the command and passes only
 * scan-argument and per-call variables. Elsewhere it wraps the command in setpriv so bash runs
 * under those ids with a reduced environment. Temp-file and home paths branch on
 * IOperatingSystemProvider.IsWindows in the same way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.CommandLine;

namespace Peldera.SourceResolver.Infrastructure.UserContextConfiguration;

public sealed class UserContext : IUserContext, ICommandExecutionInterceptor, IUserFileSystem
{
    private readonly IOperatingSystemProvider _operatingSystemProvider;
    private readonly IScanArguments _scanArguments;

    public UserContext(ushort userId, ushort groupId, string username, IScanArguments scanArguments, IOperatingSystemProvider operatingSystemProvider)
    {
        _operatingSystemProvider = operatingSystemProvider;
        _scanArguments = scanArguments;
        Username = username;
        GroupId = groupId;
        UserId = userId;
    }

    public ushort UserId { get; }

    public ushort GroupId { get; }

    public string Username { get; }

    public AdaptedProcessInfo AdaptExecutionParams(string processName, string args, IDictionary<string, string> environmentVariables)
    {
        if (_operatingSystemProvider.IsWindows())
        {
            // The environment starts empty here rather than from the current process;
            // scan-argument variables go in first and per-call values override them.
            return new AdaptedProcessInfo(processName, args, new Dictionary<string, string>().OverrideWithValuesFrom(_scanArguments.EnvironmentVariables).OverrideWithValuesFrom(environmentVariables));
        }

        if (args.StartsWith("-c"))
        {
            // The leading -c is dropped because the wrapper adds its own bash -c. Example: "-c ls
            // -la" becomes "ls -la", and with ids 1000 the final arguments read "--reuid 1000
            // --regid 1000 --clear-groups bash -c ls -la".
            args = args["-c".Length..].Trim();
        }

        // setpriv - Linux command to change the permissions for the specific user.
        return new AdaptedProcessInfo(
            "setpriv",
            $"--reuid {UserId} --regid {GroupId} --clear-groups bash -c {args}", 
            GetUserEnvironmentVariables()
                .OverrideWithValuesFrom(_scanArguments.EnvironmentVariables)
                .OverrideWithValuesFrom(environmentVariables));
    }

    public string GetTempFilePath()
    {
        // On Windows the runtime creates the temp file; elsewhere only a path under the temp
        // directory with a random name is built, and no file exists there until the caller creates
        // it.
        return _operatingSystemProvider.IsWindows() ? Path.GetTempFileName() : Path.Combine(Path.GetTempPath(), GetRandomFileName());
    }

    public string GetRandomFileName()
    {
        return Path.GetRandomFileName();
    }

    public string GetUserFilePath()
    {
        // Off Windows the home directory is built as /home/ plus Username, the same value given to
        // child processes as HOME.
        return _operatingSystemProvider.IsWindows() ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) : "/home/" + Username;
    }

    public string GetUserTempPath()
    {
        return Path.GetTempPath();
    }

    private IDictionary<string, string> GetUserEnvironmentVariables()
    {
        // Child processes off Windows start with only HOME and the current process's PATH; other
        // variables from this process are not carried over.
        return new Dictionary<string, string> { { "HOME", "/home/" + Username }, { "PATH", Environment.GetEnvironmentVariable("PATH") } };
    }
}
