/*
 * Stands for user id 0 when running commands and handing out paths. It returns the host's own temp
 * paths and user folder. It passes the process name and arguments through unchanged. The
 * environment is built from the current process's variables, then the scan's, then the caller's,
 * with each later source winning on a shared key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Peldera.SourceResolver.Infrastructure.CommandLine;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;

namespace Peldera.SourceResolver.Infrastructure.UserContextConfiguration;

/// <summary>
///     This user will behave as root (As only root is the current permitted user)
/// </summary>
public sealed class DefaultUserContext : IUserContext, ICommandExecutionInterceptor, IUserFileSystem
{
    private readonly IOperatingSystemProvider _operatingSystemProvider;
    private readonly IScanArguments _scanArguments;

    public DefaultUserContext(IScanArguments scanArguments, IOperatingSystemProvider operatingSystemProvider)
    {
        _scanArguments = scanArguments;
        _operatingSystemProvider = operatingSystemProvider;
    }

    public ushort UserId => 0;
    public string Username => "root";

    /// <summary>
    /// Path.GetTempFileName creates an empty file, so the returned path already exists on disk.
    /// </summary>
    public string GetTempFilePath()
    {
        return Path.GetTempFileName();
    }

    public string GetUserFilePath()
    {
        // On non-Windows systems this is the fixed path /root, built from Username.
        return _operatingSystemProvider.IsWindows()
            ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
            : $"/{Username}";
    }

    public string GetUserTempPath()
    {
        return Path.GetTempPath();
    }

    private static IDictionary<string, string> GetDefaultEnvironmentVariables()
    {
        // Every key and value of the process environment is cast to string.
        return Environment.GetEnvironmentVariables()
            .Cast<System.Collections.DictionaryEntry>()
            .ToDictionary(entry => (string)entry.Key,
                entry => (string)entry.Value);
    }

    public AdaptedProcessInfo AdaptExecutionParams(
        string processName,
        string processArgs,
        IDictionary<string, string> environmentVariables)
    {
        // OverrideWithValuesFrom writes into the fresh dictionary built here, so the process
        // environment is untouched. Example: if PATH is set in the process, the scan arguments and
        // by the caller, the caller's value wins.
        return new AdaptedProcessInfo(
            processName,
            processArgs,
            GetDefaultEnvironmentVariables().OverrideWithValuesFrom(_scanArguments.EnvironmentVariables)
                .OverrideWithValuesFrom(environmentVariables));
    }
}
