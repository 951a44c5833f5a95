/*
 * Runs the command-line program's offline mode end to end against project folders written to
 * temporary directories, then checks its exit code, console output and the files it writes. Each
 * test builds a small project through the ScaResolverCli helpers, calls Run with the arguments and
 * reads back what was saved. ResolutionResults turns the results JSON into pairs of manifest path
 * and raw dependencies JSON, so assertions can pick a manifest by path and look for package names
 * in its text. The tests cover several package managers in one scan, the
 * --break-on-manifest-failure exit code, container scanning with commands found first on PATH, and
 * how the -r and -n values name the output file.
 */
using System.Text.Json;
using Xunit;
using static ScaResolver.Tests.Program.ScaResolverCli;

namespace ScaResolver.Tests.Program;

public sealed class OfflineScanTests
{
    [Fact]
    public void Offline_writes_one_result_per_manifest_of_several_package_managers()
    {
        // The project is a subfolder, so the results file written to the temporary folder lies
        // outside the scanned tree.
        var folder = TempFolder("cli-offline-");
        var project = Path.Combine(folder, "project");
        WriteYarnProject(project, "web", "lodash", "4.17.15");
        // A Poetry project beside the yarn one: pyproject.toml declares liba and poetry.lock pins
        // it at 1.0, so one scan meets two package managers.
        Write(project, "service/pyproject.toml", """
            [tool.poetry]
            name = "service"
            version = "0.1.0"
            description = ""
            authors = []

            [tool.poetry.dependencies]
            python = "^3.8"
            liba = "1.0"
            """);
        Write(project, "service/poetry.lock", """
            [[package]]
            name = "liba"
            version = "1.0"
            description = ""
            category = "main"
            optional = false
            python-versions = "*"

            [metadata]
            lock-version = "1.1"
            python-versions = "^3.8"
            content-hash = "0"

            [metadata.files]
            liba = []

            """);
        var resultPath = Path.Combine(folder, "result.json");

        // -s gives the folder to scan, -n the project name and -r where the results go; here -r is
        // a full file path.
        var run = Run(["offline", "-s", project, "-n", "offline-test", "-r", resultPath]);

        // Every exit-code assertion passes run.ToString() as its message, so a failing test
        // reports what that returns.
        Assert.True(run.ExitCode == 0, run.ToString());
        Assert.Contains($"Resolved packages information was saved in the {resultPath} file.", run.Output);
        // Resolved manifests are not reported as resolution errors.
        Assert.DoesNotContain("yarn.lock file has a resolution error", run.Output);
        Assert.DoesNotContain("pyproject.toml file has a resolution error", run.Output);
        var results = ResolutionResults(resultPath);
        // Each manifest and each lock file gets its own entry, four in all; sorting makes the
        // check independent of the order in which results are written.
        Assert.Equal(["service/poetry.lock", "service/pyproject.toml", "web/package.json", "web/yarn.lock"],
            results.Select(r => r.File).Order());
        // Dependencies holds raw JSON text, so searching for the quoted name checks that a JSON
        // string lodash is present; the Poetry package is expected on the pyproject.toml entry.
        Assert.Contains("\"lodash\"", results.Single(r => r.File == "web/yarn.lock").Dependencies);
        Assert.Contains("\"liba\"", results.Single(r => r.File == "service/pyproject.toml").Dependencies);
    }

    [Fact]
    public void A_manifest_that_fails_exits_13_with_break_on_manifest_failure()
    {
        var project = TempFolder("cli-break-");
        Write(project, "package.json", """{"name":"app","dependencies":{"jquery":"3.4.1"}}""");
        // The manifest is valid but the lock file cannot be parsed, which gives the yarn.lock
        // entry a resolution error.
        Write(project, "yarn.lock", "not a yarn lock file\n");
        string[] args = ["offline", "-s", project, "-n", "break-test", "-r", Path.Combine(project, "result.json")];

        // Both runs use the same arguments and results path; only the second adds the flag.
        // Without it the error is printed and the run still exits 0; with it the run exits 13.
        var tolerated = Run(args);
        var broken = Run([.. args, "--break-on-manifest-failure"]);

        Assert.True(tolerated.ExitCode == 0, tolerated.ToString());
        Assert.Contains("The yarn.lock file has a resolution error", tolerated.Output);
        Assert.True(broken.ExitCode == 13, broken.ToString());
        Assert.Contains("Failed to resolve dependencies for some package manager.", broken.Output);
    }

    [Fact]
    public void Offline_with_scan_containers_also_writes_the_containers_result()
    {
        var folder = TempFolder("cli-containers-");
        var project = Path.Combine(folder, "project");
        // The FROM line names the image alpine:3.19; the images folder holds an alpine_3.19 tree
        // with an os-release file and an apk installed database listing musl.
        Write(project, "Dockerfile", "FROM alpine:3.19\nRUN true\n");
        var images = Path.Combine(folder, "images");
        Write(images, "alpine_3.19/etc/os-release", "ID=alpine\nVERSION_ID=3.19.1\n");
        Write(images, "alpine_3.19/lib/apk/db/installed", "P:musl\nV:1.2.4-r2\nL:MIT\n\n");
        var containersPath = Path.Combine(folder, "containers.json");
        // Puts the repository's stubs/syft and stubs/docker folders ahead of the inherited PATH,
        // so commands of those names are found there first, and sets STUB_IMAGES_DIR to the images
        // folder for the run.
        var environment = new Dictionary<string, string>
        {
            ["PATH"] = $"{Path.Combine(RepoRoot, "stubs", "syft")}:{Path.Combine(RepoRoot, "stubs", "docker")}:{Environment.GetEnvironmentVariable("PATH")}",
            ["STUB_IMAGES_DIR"] = images
        };

        var run = Run(["offline", "-s", project, "-n", "containers-test", "-r", Path.Combine(folder, "result.json"),
            "--scan-containers", "--containers-result-path", containersPath], environment);

        Assert.True(run.ExitCode == 0, run.ToString());
        // Success is judged by the saved message and by the distribution name and package name
        // turning up in the containers file.
        Assert.Contains($"Resolved container packages information was saved in to {containersPath}.", run.Output);
        var containers = File.ReadAllText(containersPath);
        Assert.Contains("alpine", containers);
        Assert.Contains("musl", containers);
    }

    [Fact]
    public void A_result_path_without_the_json_extension_is_written_as_that_file()
    {
        var folder = TempFolder("cli-txt-result-");
        var project = Path.Combine(folder, "project");
        WriteYarnProject(project, "web", "lodash", "4.17.15");
        // A .txt extension: the test expects the file at exactly this path, holding the JSON
        // results.
        var resultPath = Path.Combine(folder, "result.txt");

        var run = Run(["offline", "-s", project, "-n", "txt-test", "-r", resultPath]);

        Assert.True(run.ExitCode == 0, run.ToString());
        Assert.True(File.Exists(resultPath), run.ToString());
        Assert.Contains("\"lodash\"", File.ReadAllText(resultPath));
    }

    [Fact]
    public void A_project_name_with_a_slash_names_a_file_in_the_given_results_folder()
    {
        var folder = TempFolder("cli-slash-name-");
        var project = Path.Combine(folder, "project");
        WriteYarnProject(project, "web", "lodash", "4.17.15");
        var results = Path.Combine(folder, "results");

        // Here -r is a folder rather than a file, and the project name contains a slash.
        var run = Run(["offline", "-s", project, "-n", "team/app", "-r", results]);

        Assert.True(run.ExitCode == 0, run.ToString());
        // The folder's one file must end in teamapp-sca- followed by digits and dashes and .json:
        // the slash is dropped from the name instead of creating a team subfolder.
        Assert.Matches(@"/teamapp-sca-[0-9-]+\.json$", Assert.Single(Directory.GetFiles(results)));
    }

    /// <summary>The results file's resolution results: each manifest's path and the JSON of its dependencies.</summary>
    private static List<(string File, string Dependencies)> ResolutionResults(string resultPath)
    {
        // The document is disposed when the method returns; ToList runs the lazy Select first, and
        // GetString and GetRawText return new strings, so the tuples stay usable afterwards.
        using var json = JsonDocument.Parse(File.ReadAllText(resultPath));
        return json.RootElement.GetProperty("DependencyResolutionResults").EnumerateArray()
            .Select(r => (r.GetProperty("PackageManagerFile").GetString()!, r.GetProperty("Dependencies").GetRawText()))
            .ToList();
    }
}
