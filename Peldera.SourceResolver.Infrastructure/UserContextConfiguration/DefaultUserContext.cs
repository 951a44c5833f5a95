/*
 * Two IUserFileSystem implementations that act as the current process's own account.
 * DefaultUserContext reports a fixed root identity and serves temp and profile paths through
 * IFileSystem and the runtime. It also builds launch details that leave the command unchanged
 * while layering environment variables over the process environment. DefaultUserFileSystem offers
 * only the temp-file helpers over a supplied IFileSystem and is built through its static factory.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Abstractions;
using System.Linq;
using Peldera.SourceResolver.Infrastructure.CommandLine;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

namespace Peldera.SourceResolver.Infrastructure.UserContextConfiguration;

public sealed class DefaultUserContext : IUserContext, ICommandExecutionInterceptor, IUserFileSystem
{
    private readonly IOperatingSystemProvider _operatingSystemProvider;
    private readonly IScanArguments _scanArguments;
    private readonly IFileSystem _fileSystem;

    public DefaultUserContext(IScanArguments scanArguments, IOperatingSystemProvider operatingSystemProvider, IFileSystem fileSystem)
    {
        _operatingSystemProvider = operatingSystemProvider;
        _scanArguments = scanArguments;
        _fileSystem = fileSystem;
    }

    /// <summary>
    /// Identity values are constants: ids are 0 and the name is "root" whatever account actually
    /// runs the process.
    /// </summary>
    public ushort UserId => 0;

    public ushort GroupId => 0;

    public string Username => "root";

    public string GetTempFilePath()
    {
        // Goes through the injected IFileSystem; with the real file system this creates an empty
        // file and returns its path.
        return _fileSystem.Path.GetTempFileName();
    }

    public string GetRandomFileName()
    {
        // Returns a name only; nothing is created on disk.
        return _fileSystem.Path.GetRandomFileName();
    }

    public string GetUserFilePath()
    {
        // Read from the runtime directly rather than from the injected IFileSystem.
        return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    }

    public string GetUserTempPath()
    {
        return _fileSystem.Path.GetTempPath();
    }

    private static IDictionary<string, string> GetDefaultEnvironmentVariables()
    {
        // Snapshot of the process environment copied into a new dictionary on each call, so later
        // overrides change only the copy.
        return Environment.GetEnvironmentVariables()
            .Cast<DictionaryEntry>()
            .ToDictionary(entry => (string)entry.Key, entry => (string)entry.Value);
    }


    public AdaptedProcessInfo AdaptExecutionParams(string processName, string processArgs, IDictionary<string, string> environmentVariables)
    {
        // Precedence, lowest to highest: process environment, then scan-argument variables, then
        // the per-call variables. Example: a PATH from the process is replaced by a PATH in scan
        // arguments, which a PATH passed in replaces again. Name and arguments pass through
        // unchanged.
        return new AdaptedProcessInfo(processName, processArgs, GetDefaultEnvironmentVariables().OverrideWithValuesFrom(_scanArguments.EnvironmentVariables).OverrideWithValuesFrom(environmentVariables));
    }
}

public sealed class DefaultUserFileSystem : IUserFileSystem
{
    private readonly IFileSystem _fileSystem;

    /// <summary>
    /// The only way to obtain an instance, since the constructor is private.
    /// </summary>
    public static IUserFileSystem FromFileSystem(IFileSystem fileSystem)
    {
        return new DefaultUserFileSystem(fileSystem);
    }

    private DefaultUserFileSystem(IFileSystem fileSystem)
    {
        _fileSystem = fileSystem;
    }

    public string GetTempFilePath()
    {
        return _fileSystem.Path.GetTempFileName();
    }

    public string GetRandomFileName()
    {
        return _fileSystem.Path.GetRandomFileName();
    }
}
