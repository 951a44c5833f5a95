/*
 * Two small helpers for the image-resolver CLI. A static class offers a scope check and builds a
 * randomly named repository folder. The executor wraps a raw command string in a CommandRequest
 * for the shared command executor, and checks for the CLI binary at the path the command generator
 * computed.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Docker.ImageResolver.CommandGenerator;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver.Docker.ImageResolver.CommandExecutor;

internal static class ImageResolver
{
    private const string DevelopmentScopeName = "test";

    internal static bool IsDevelopmentScope(this string scope)
    {
        // Invariant and case-insensitive, so "TEST" or "Test" count as development scope; a null
        // scope gives false.
        return DevelopmentScopeName.Equals(scope, StringComparison.InvariantCultureIgnoreCase);
    }

    public static DisposableFolder GetLocalRepository(string projectPath, IExtendedLogger logger, IOperatingSystemProvider operatingSystemProvider)
    {
        // GetRandomFileName returns something like "abcd1234.xyz"; dropping the extension leaves
        // the random stem, so each call names a different folder under projectPath.
        return new DisposableFolder(Path.Combine(projectPath, "image-resolver-repository-"
                                     + Path.GetFileNameWithoutExtension(Path.GetRandomFileName())), logger, operatingSystemProvider);
    }
}

public class ImageResolverCommandExecutor : IImageResolverCommandExecutor
{
    private readonly ICommandExecutor _commandExecutor;
    private readonly IFileSystem _fileSystem;
    private readonly IImageResolverCommandGenerator _imageResolverCommandGenerator;

    public ImageResolverCommandExecutor(ICommandExecutor commandExecutor,
        IFileSystem fileSystem,
        IImageResolverCommandGenerator imageResolverCommandGenerator)
    {
        _commandExecutor = commandExecutor;
        _fileSystem = fileSystem;
        _imageResolverCommandGenerator = imageResolverCommandGenerator;
    }
    public Task<CommandResult> InvokeCli(string command)
    {
        var commandRequest = new CommandRequest(command);
        return _commandExecutor.ExecuteCommand(commandRequest);
    }

    public bool IsImageResolverCliExists()
    {
        return _fileSystem.FileExists(_imageResolverCommandGenerator.ExecutablePath);
    }
}
