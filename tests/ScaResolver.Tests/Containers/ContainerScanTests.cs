/*
 * Scans container images named in Dockerfiles, docker-compose files, Helm charts and the request
 * itself, through the resolver as RegisterImageResolver wires it. The constructor builds three
 * image root filesystems, each with an os-release and a package database, in a folder it publishes
 * as STUB_IMAGES_DIR; each test then writes project files under _project before calling Scan or
 * the resolver's ExtractImages. BuildContainer puts the syft and docker folders from stubs on PATH
 * only while the resolver is resolved, and every log event is collected in _logEvents so tests can
 * assert on it. PATH and STUB_IMAGES_DIR belong to the whole process, so the class runs in a
 * collection with parallelization disabled.
 */
using Autofac;
using ImageResolver;
using ImageResolver.Domain;
using ImageResolver.Domain.FileExtractors.FilesExtractor;
using ImageResolver.Domain.Models;
using ImageResolver.Domain.ScaResolver;
using Newtonsoft.Json;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Logger;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Xunit;

namespace ScaResolver.Tests.Containers;

/// <summary>
/// Container scanning as the program joins it (RegisterImageResolver), with stubs/docker and stubs/syft on the PATH the
/// resolver hands to them; the "images" are root filesystems the tests make under STUB_IMAGES_DIR.
/// Runs alone, as other tests also change PATH for a while.
/// </summary>
[Collection(nameof(ContainerScanTests))]
public sealed class ContainerScanTests : IDisposable
{
    /// <summary>
    /// _root holds both the project folder and the images folder, and Dispose deletes it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("containers-tests-").FullName;
    private readonly string _project;
    /// <summary>
    /// ListSink fills this list, and tests look in it for errors and for specific messages.
    /// </summary>
    private readonly List<LogEvent> _logEvents = new();

    public ContainerScanTests()
    {
        _project = Directory.CreateDirectory(Path.Combine(_root, "project")).FullName;
        var images = Directory.CreateDirectory(Path.Combine(_root, "images")).FullName;
        // This variable belongs to the whole process and is set again by each test's constructor,
        // so it always points at the current instance's images folder.
        Environment.SetEnvironmentVariable("STUB_IMAGES_DIR", images);

        // Each folder is named after the image and tag it serves, here alpine:3.19. Its apk
        // database lists musl 1.2.4-r2 and busybox 1.36.1-r15, with a blank line ending each
        // entry.
        MakeImage(images, "alpine_3.19", "ID=alpine\nVERSION_ID=3.19.1\n", "lib/apk/db/installed", "P:musl\nV:1.2.4-r2\nL:MIT\n\nP:busybox\nV:1.36.1-r15\n\n");
        // The dpkg status gives libc6 the source glibc (2.36-9). The package "old" has a deinstall
        // status, and the scan must leave it out; VERSION_ID is quoted here, unlike in the other
        // images.
        MakeImage(images, "debian_12", "ID=debian\nVERSION_ID=\"12\"\n", "var/lib/dpkg/status",
            "Package: libc6\nStatus: install ok installed\nSource: glibc (2.36-9)\nVersion: 2.36-9+deb12u4\n\nPackage: old\nStatus: deinstall ok config-files\nVersion: 1\n");
        // This image serves busybox:1.36, the image the Helm chart resolves to.
        MakeImage(images, "busybox_1.36", "ID=busybox\nVERSION_ID=1.36\n", "lib/apk/db/installed", "P:busybox-static\nV:1.36.1\n\n");
    }

    [Fact]
    public async Task ScanGivesTheImagesOfDockerfileComposeAndHelmWithTheirPackages()
    {
        // The first FROM resolves ${BASE_TAG} to alpine:3.19; the second FROM names the build
        // stage rather than an image, so it adds no image.
        Write("Dockerfile", "ARG BASE_TAG=3.19\nFROM alpine:${BASE_TAG} AS build\nRUN true\nFROM build\n");
        // Only db names an image; app is built from the project folder and gives none.
        Write("docker-compose.yml", "services:\n  db:\n    image: debian:12\n  app:\n    build: .\n");
        Write("chart/Chart.yaml", "apiVersion: v2\nname: app\nversion: 0.1.0\nappVersion: \"1.36\"\n");
        // The empty tag lets the template's default .Chart.AppVersion apply, which gives
        // busybox:1.36.
        Write("chart/values.yaml", "image:\n  repository: busybox\n  tag: \"\"\n");
        Write("chart/templates/deployment.yaml",
            "spec:\n  containers:\n    - name: app\n      image: \"{{ .Values.image.repository }}:{{ .Values.image.tag | default .Chart.AppVersion }}\"\n");

        var response = await Scan(withStubs: true, images: null);

        Assert.True(response.IsValid, response.Error);
        // Result is serialized and read back so that it can be used as a ContainerResolution.
        var result = JsonConvert.DeserializeObject<ContainerResolution>(JsonConvert.SerializeObject(response.Result))!;
        // Each expected entry is name:tag, then the path, then the origin, sorted so that their
        // order does not matter.
        Assert.Equal(new[] { "alpine:3.19 Dockerfile Dockerfile", "busybox:1.36 chart/templates/deployment.yaml helm", "debian:12 docker-compose.yml docker-compose" },
            result.ContainerImages.SelectMany(i => i.ImageLocations.Select(l => $"{i.ImageName}:{i.ImageTag} {l.Path} {l.ImageOrigin}")).OrderBy(x => x));
        var alpine = result.ContainerImages.Single(i => i.ImageName == "alpine");
        // The distribution joins ID and VERSION_ID from the image's os-release: alpine and 3.19.1.
        Assert.Equal("alpine:3.19.1", alpine.Distribution);
        Assert.Equal(new[] { "busybox 1.36.1-r15", "musl 1.2.4-r2" },
            result.ContainerPackages.Where(p => p.ImageId == alpine.ImageId).Select(p => $"{p.Name} {p.Version}").OrderBy(x => x));
        var libc = result.ContainerPackages.Single(p => p.Name == "libc6");
        // The source name and version come from the dpkg Source field "glibc (2.36-9)", and
        // debian:12 comes from os-release once the quotes around 12 are removed.
        Assert.Equal(("glibc", "2.36-9", "debian:12"), (libc.SourcePackageName, libc.SourcePackageVersion, libc.Distribution));
        Assert.DoesNotContain(result.ContainerPackages, p => p.Name == "old");
        Assert.Single(result.ContainerPackages, p => p.Name == "busybox-static");
        // No syft output JSON may be left anywhere in the project folder after the scan.
        Assert.DoesNotContain(Directory.EnumerateFiles(_project, "*.json", SearchOption.AllDirectories), f => f.Contains("syft"));
        Assert.DoesNotContain(_logEvents, e => e.Level >= LogEventLevel.Error);
    }

    [Fact]
    public async Task ImagesGivenInTheRequestAreScannedAndADockerfileWithoutFromGivesNone()
    {
        // Without a FROM line the Dockerfile gives no image, so only the images in the request are
        // scanned.
        Write("Dockerfile", "# no base image\nRUN echo hi\n");

        // missing:1 has no image folder; the scan logs an error for it and carries on with
        // debian:12.
        var response = await Scan(withStubs: true, images: new[] { "debian:12", "missing:1" });

        Assert.True(response.IsValid, response.Error);
        var image = Assert.Single(response.Result.ContainerImages);
        Assert.Equal(("debian", ImageOrigins.UserInput), (image.ImageName, image.ImageLocations.Single().ImageOrigin));
        // The single package is libc6, because "old" is left out and missing:1 gives nothing.
        Assert.Single(response.Result.ContainerPackages);
        Assert.Contains(_logEvents, e => e.Level == LogEventLevel.Error && e.RenderMessage().Contains("Could not get packages from built image"));
    }

    [Fact]
    public async Task WithoutSyftOnPathTheResolutionIsEmptyAndSaysSo()
    {
        Write("Dockerfile", "FROM alpine:3.19\n");

        // Without the stubs folders on PATH, syft is not found and the result is valid but empty.
        var response = await Scan(withStubs: false, images: null);

        Assert.True(response.IsValid, response.Error);
        Assert.Empty(response.Result.ContainerImages);
        Assert.Contains(_logEvents, e => e.RenderMessage().Contains("Syft is not installed"));
    }

    [Fact]
    public void SettingsFilesOverrideDockerfileArgumentsWithoutSettingTheEnvironment()
    {
        // The Dockerfile's own defaults would give alpine:3.18.
        Write("svc/Dockerfile", "ARG REPO=alpine\nARG TAG=3.18\nFROM ${REPO}:${TAG}\n");
        // The root .env sets TAG=3.19; the unused variable shows that reading the file does not
        // export anything to the environment.
        Write(".env", "CXSCA_TEST_REPO_UNUSED=1\nTAG=3.19\n");
        // The build-args file beside the Dockerfile sets REPO=debian, so together the image
        // becomes debian:3.19.
        Write("svc/.env_cxsca-container-build-args", "REPO=debian\n");

        using var container = BuildContainer(withStubs: false, out var resolver);
        var files = container.Resolve<IFilesExtractor>();
        // ExtractImages only reads the files and resolves no packages, so no stubs are needed
        // here.
        var images = resolver.ExtractImages(_project, InputFiles(files), new List<string>());

        Assert.Equal("debian:3.19 svc/Dockerfile", images.Select(i => $"{i.Image} {i.Path}").Single());
        Assert.Null(Environment.GetEnvironmentVariable("CXSCA_TEST_REPO_UNUSED"));
    }

    [Fact]
    public void TheNearerDockerfilesArgumentWins()
    {
        Write("Dockerfile", "ARG TAG=3.18\nFROM busybox:1.36\n");
        Write("svc/Dockerfile", "ARG TAG=3.19\nFROM alpine:${TAG}\n");

        using var container = BuildContainer(withStubs: false, out var resolver);
        var images = resolver.ExtractImages(_project, InputFiles(container.Resolve<IFilesExtractor>()), new List<string>());

        Assert.Equal("alpine:3.19", Assert.Single(images, i => i.Path == "svc/Dockerfile").Image);
    }

    /// <summary>
    /// Runs full image extraction and package resolution over _project; the using keeps the
    /// container alive until the awaited scan has finished.
    /// </summary>
    private async Task<ImagesSourceCodeResolverResponse> Scan(bool withStubs, IEnumerable<string>? images)
    {
        using var container = BuildContainer(withStubs, out var resolver);
        return await resolver.ExtractImagesAndResolvePackages(new SourceCodeScanModel
        {
            ScanId = Guid.NewGuid(),
            TenantId = "tenant",
            ProjectFolderPath = _project,
            Images = images,
            InputFilesToScan = InputFiles(container.Resolve<IFilesExtractor>())
        });
    }

    // As the scan executors fill the request.
    private InputFilesToScan InputFiles(IFilesExtractor files) => new()
    {
        AnalyzedDockerfiles = files.ExtractDockerfilesPaths(_project),
        AnalyzedSettingsFiles = files.ExtractDockerfilesEnvPaths(_project),
        AnalyzeDockerComposeFiles = files.ExtractDockerComposeFilesPaths(_project, new()),
        AnalyzeHelmFiles = files.ExtractHelmTemplateFilePaths(_project, new())
    };

    // The syft executer keeps the PATH it is made with; the stand-ins are on it only while the resolver is made.
    private IContainer BuildContainer(bool withStubs, out IImageSourceCodeResolver resolver)
    {
        // A Serilog pipeline at Debug level that writes into ListSink, so messages of every level
        // reach _logEvents.
        var logger = new ExtendedLoggerFactory(new LoggerConfiguration().MinimumLevel.Debug().WriteTo.Sink(new ListSink(_logEvents)))
            .Create(typeof(ContainerScanTests));
        var builder = new ContainerBuilder();
        builder.RegisterImageResolver(false);
        // This is registered after the module, and Autofac resolves the last registration, so this
        // logger is the one used.
        builder.RegisterInstance(logger).As<IExtendedLogger>();
        var container = builder.Build();

        var path = Environment.GetEnvironmentVariable("PATH");
        try
        {
            if (withStubs)
                Environment.SetEnvironmentVariable("PATH", $"{StubPath("syft")}:{StubPath("docker")}:{path}");
            resolver = container.Resolve<IImageSourceCodeResolver>();
        }
        finally
        {
            // Restored even when Resolve throws, so later tests see the original PATH.
            Environment.SetEnvironmentVariable("PATH", path);
        }

        return container;
    }

    /// <summary>
    /// Climbs from the output folder to the nearest ancestor that contains stubs/&lt;name&gt;.
    /// </summary>
    private static string StubPath(string name)
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(directory!.FullName, "stubs", name)))
            directory = directory.Parent;
        return Path.Combine(directory.FullName, "stubs", name);
    }

    /// <summary>
    /// Lays out one image root: etc/os-release plus the package database file, with any parent
    /// folders it needs.
    /// </summary>
    private static void MakeImage(string images, string name, string osRelease, string database, string content)
    {
        var root = Path.Combine(images, name);
        Directory.CreateDirectory(Path.Combine(root, "etc"));
        File.WriteAllText(Path.Combine(root, "etc/os-release"), osRelease);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, database))!);
        File.WriteAllText(Path.Combine(root, database), content);
    }

    private void Write(string relativePath, string content)
    {
        var path = Path.Combine(_project, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
    }

    /// <summary>
    /// Deleting _root removes both the project folder and the images folder.
    /// </summary>
    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Collects Serilog events into the shared list for assertions.
    /// </summary>
    private sealed class ListSink(List<LogEvent> events) : ILogEventSink
    {
        public void Emit(LogEvent logEvent)
        {
            // The lock keeps two events from being added at the same moment when they arrive on
            // different threads.
            lock (events) events.Add(logEvent);
        }
    }
}

/// <summary>
/// xUnit needs this definition for the collection named in the attribute, and
/// DisableParallelization stops that collection from running alongside any other.
/// </summary>
[CollectionDefinition(nameof(ContainerScanTests), DisableParallelization = true)]
public sealed class ContainerScanCollection
{
}
