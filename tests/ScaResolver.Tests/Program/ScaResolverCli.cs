using System.Diagnostics;

namespace ScaResolver.Tests.Program;

/// <summary>
/// Runs the built ScaResolver executable as a user does (the program ends with Environment.Exit), and makes the scan
/// folders the runs read in temp directories.
/// </summary>
internal static class ScaResolverCli
{
    public static readonly string RepoRoot = FindRepoRoot();

    // The test assembly lies in bin/<Configuration>/net10.0, as do the program and the stand-ins built with it.
    private static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;

    public static string BuiltExecutable(string projectFolder, string name) =>
        Path.Combine(RepoRoot, projectFolder, "bin", Configuration, "net10.0", name);

    public static CliRun Run(IEnumerable<string> args, IDictionary<string, string>? environment = null)
    {
        var start = new ProcessStartInfo(BuiltExecutable("041_ScaResolver", "ScaResolver"))
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        foreach (var arg in args)
            start.ArgumentList.Add(arg);
        foreach (var (key, value) in environment ?? new Dictionary<string, string>())
            start.Environment[key] = value;

        using var process = Process.Start(start)!;
        var stderr = process.StandardError.ReadToEndAsync();
        var stdout = process.StandardOutput.ReadToEnd();
        if (!process.WaitForExit(TimeSpan.FromMinutes(5)))
        {
            process.Kill(true);
            throw new TimeoutException($"ScaResolver {string.Join(' ', args)} did not end");
        }

        return new CliRun(process.ExitCode, stdout + stderr.Result);
    }

    public static string TempFolder(string prefix) => Directory.CreateTempSubdirectory(prefix).FullName;

    public static string Write(string folder, string relativePath, string content)
    {
        var path = Path.Combine(folder, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>A yarn v1 project (package.json and its yarn.lock) with one direct dependency without children.</summary>
    public static void WriteYarnProject(string folder, string relativeDirectory, string package, string version)
    {
        Write(folder, Path.Combine(relativeDirectory, "package.json"),
            $$"""{"name":"app","version":"1.0.0","dependencies":{"{{package}}":"{{version}}"}}""");
        Write(folder, Path.Combine(relativeDirectory, "yarn.lock"), $"""
            # yarn lockfile v1


            {package}@{version}:
              version "{version}"
              resolved "https://registry.yarnpkg.com/{package}/-/{package}-{version}.tgz"

            """);
    }

    private static string FindRepoRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory!.FullName, "ScaResolver.sln")))
            directory = directory.Parent;
        return directory.FullName;
    }
}

internal sealed record CliRun(int ExitCode, string Output)
{
    public override string ToString() => $"exit {ExitCode}:\n{Output}";
}
