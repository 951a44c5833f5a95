/*
 * Builds the command lines for the image-resolver CLI, either to scan Dockerfiles under a base
 * path or to scan a list of image references. The executable path is fixed once in the
 * constructor. It is next to the running process, or the executing assembly, if the file exists
 * there, and otherwise in the current working directory. Each command starts from a base template
 * and then gets scan and tenant ids, the output file and the cache directory. It also gets
 * optional settings files and, only when every proxy field is non-null, the proxy arguments. Paths
 * and image references pass through PathUtil.SanitizeFilePath for the current operating system
 * before formatting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;

namespace Peldera.SourceResolver.Docker.ImageResolver.CommandGenerator;

public sealed class ImageResolverCommandGenerator : IImageResolverCommandGenerator
{
    private const string CliExecutableName = "ImageResolverCli";
    private const string DockerFileResolutionBaseCommand = "{0} docker-files-scan --base-path={1} --docker-file-paths={2}";
    private const string ImageResolutionBaseCommand = "{0} images-scan --images={1} --is-using-syft={2}";
    private const string ProxyArgs = "--proxy-host={0} --proxy-port={1} --proxy-user={2} --proxy-password={3}";
    private const string ScanArgs = "--scan-id={0} --tenant-id={1}";
    private const string OutputFilePath = "--output-file-path={0}";
    private const string CacheDirectory = "--cache-dir={0}";
    private readonly IOperatingSystemProvider _operatingSystemProvider;
    private readonly IFileSystem _fileSystem;
    private readonly IScanArguments _scanArguments;

    public ImageResolverCommandGenerator(IOperatingSystemProvider operatingSystemProvider,
        IFileSystem fileSystem, IScanArgumentsProvider scanArgumentsProvider)
    {
        _operatingSystemProvider = operatingSystemProvider;
        _fileSystem = fileSystem;
        // Set before _scanArguments, which is safe because EvaluateExecutablePath only uses the OS
        // provider and file system already assigned above.
        ExecutablePath = EvaluateExecutablePath();
        _scanArguments = scanArgumentsProvider.GetScanArguments();
    }

    private string EvaluateExecutablePath()
    {
        var executable = CliExecutableName;

        if (_operatingSystemProvider.IsWindows())
        {
            // On Windows the file is ImageResolverCli.exe; on other systems it has no extension.
            executable += ".exe";
        }

        // Environment.ProcessPath may be null, so the executing assembly's folder is the fallback.
        // An empty string is the last resort, which leaves just the bare executable name.
        var executablePath = System.IO.Path.Combine(
            System.IO.Path.GetDirectoryName(Environment.ProcessPath) ??
            System.IO.Path.GetDirectoryName(
                System.IO.Path.GetFullPath(System.Reflection.Assembly.GetExecutingAssembly().Location)) ??
            string.Empty, executable);

        if (_fileSystem.FileExists(executablePath))
            return executablePath;

        // Returned even when no file exists here; existence is checked separately by
        // IsImageResolverCliExists before any command is run.
        return System.IO.Path.Combine(Environment.CurrentDirectory, executable);
    }

    public string BuildDockerFilesResolutionCommand(string baseDirectory, string scanId, string tenantId, string outputFilePath,
        IEnumerable<string> relativeDockerFilePaths, IEnumerable<string> relativeSettingsFilePaths = null, Proxy proxy = null, string cacheFolderPath = null)
    {
        baseDirectory = PathUtil.SanitizeFilePath(_operatingSystemProvider, baseDirectory);
        relativeDockerFilePaths = relativeDockerFilePaths.Select(g => PathUtil.SanitizeFilePath(_operatingSystemProvider, g)).ToList();

        var executablePath = PathUtil.SanitizeFilePath(_operatingSystemProvider, ExecutablePath);
        // Several Dockerfiles become one space-separated --docker-file-paths value, e.g.
        // "a/Dockerfile b/Dockerfile".
        var commandStringBuilder = new StringBuilder(string.Format(DockerFileResolutionBaseCommand, executablePath, baseDirectory, string.Join(" ", relativeDockerFilePaths)));
        commandStringBuilder.Append(' ').AppendFormat(ScanArgs, scanId, tenantId);
        commandStringBuilder.Append(' ').AppendFormat(OutputFilePath, PathUtil.SanitizeFilePath(_operatingSystemProvider, outputFilePath));
        commandStringBuilder.Append(' ').AppendFormat(CacheDirectory, PathUtil.SanitizeFilePath(_operatingSystemProvider, cacheFolderPath));

        if (relativeSettingsFilePaths != null)
        {
            relativeSettingsFilePaths = relativeSettingsFilePaths.Select(g => PathUtil.SanitizeFilePath(_operatingSystemProvider, g)).ToList();
            if (relativeSettingsFilePaths.Any())
            {
                // The joined list is passed through the sanitizer once more as a single string,
                // after each path was already sanitized on its own.
                var settingsPaths = PathUtil.SanitizeFilePath(_operatingSystemProvider, string.Join(" ", relativeSettingsFilePaths));
                commandStringBuilder.Append($" --settings-file-paths={settingsPaths}");
            }
        }

        // Add proxy values if provided
        if (!IsProxyValid(proxy)) return commandStringBuilder.ToString();

        // Reached only when all four proxy fields are non-null; a partly filled proxy is left out
        // of the command without any message.
        var proxyArgs = string.Format(ProxyArgs, proxy.Host, proxy.Port, proxy.User, proxy.Password);
        commandStringBuilder.Append($" {proxyArgs}");

        return commandStringBuilder.ToString();
    }

    public string BuildImagesResolutionCommand(IEnumerable<string> images, string scanId, string tenantId, string outputFilePath, string cacheFolderPath, Proxy proxy = null)
    {
        // Image references go through the same sanitizer as file paths, then are joined with
        // spaces into the single --images value.
        images = images.Select(g => PathUtil.SanitizeFilePath(_operatingSystemProvider, g)).ToList();

        var executablePath = PathUtil.SanitizeFilePath(_operatingSystemProvider, ExecutablePath);
        // The syft flag comes from the scan arguments read once in the constructor, not from the
        // caller.
        var commandStringBuilder = new StringBuilder(string.Format(ImageResolutionBaseCommand, executablePath, string.Join(" ", images), _scanArguments.IsUsingSyft));
        commandStringBuilder.Append(' ').AppendFormat(ScanArgs, scanId, tenantId);
        commandStringBuilder.Append(' ').AppendFormat(OutputFilePath, PathUtil.SanitizeFilePath(_operatingSystemProvider, outputFilePath));
        commandStringBuilder.Append(' ').AppendFormat(CacheDirectory, PathUtil.SanitizeFilePath(_operatingSystemProvider, cacheFolderPath));

        // Add proxy values if provided
        if (!IsProxyValid(proxy)) return commandStringBuilder.ToString();

        var proxyArgs = string.Format(ProxyArgs, proxy.Host, proxy.Port, proxy.User, proxy.Password);
        commandStringBuilder.Append($" {proxyArgs}");

        return commandStringBuilder.ToString();
    }

    public string GetLogsDirectory()
    {
        // Under the application base directory rather than the executable's folder; after each CLI
        // run the log handlers look for *.log files here.
        return System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "image-resolver");
    }

    // Verify if proxy configuration isn't empty
    private static bool IsProxyValid(Proxy proxy)
    {
        // A null proxy, or one with any of the four fields null, is invalid; empty strings still
        // pass.
        return proxy is {
            Host: not null,
            Port: not null,
            User: not null,
            Password: not null
        };
    }

    public string ExecutablePath { get; }

    /// <summary>
    /// For a bare file name, Path.GetDirectoryName yields an empty string rather than a folder.
    /// </summary>
    public string ExecutableDirectory => System.IO.Path.GetDirectoryName(ExecutablePath);
}
