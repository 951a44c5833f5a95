/*
 * Runs the built CLI with various arguments and checks parsing and configuration through exit
 * codes and console output. The tests cover the version command, unknown options, masking of a
 * password given as option=value in the debug log, rejection of an INI configuration, and a YAML
 * file supplying the project name and logs directory.
 */
using Xunit;
using static ScaResolver.Tests.Program.ScaResolverCli;

namespace ScaResolver.Tests.Program;

public sealed class CommandLineTests
{
    [Fact]
    public void Version_prints_the_tool_version_and_exits_0()
    {
        var run = Run(["version"]);

        Assert.True(run.ExitCode == 0, run.ToString());
        // Anchored at both ends, so the output must be that single version line and nothing more.
        Assert.Matches(@"^DormeVia Resolver \d+\.\d+\.\d+\s*$", run.Output);
    }

    [Fact]
    public void An_unknown_option_prints_the_help_and_exits_5()
    {
        var run = Run(["offline", "--no-such-option"]);

        Assert.True(run.ExitCode == 5, run.ToString());
        Assert.Contains("Option 'no-such-option' is unknown.", run.Output);
        Assert.Contains("-s, --scan-path", run.Output);
    }

    [Fact]
    public void A_password_given_as_option_equals_value_is_masked_in_the_debug_log()
    {
        var folder = TempFolder("cli-password-");
        var result = Write(folder, "result.json", "{");
        // Every server option points at nowhere; the test checks only the logged command line, not
        // whether the upload succeeds.
        const string nowhere = "http://127.0.0.1:9";

        var run = Run(["upload", "-r", result, "-n", "proj", "-a", "demo", "-u", "alice", "--password=plain-secret-7",
            "--authentication-server-url", nowhere, "--server-url", nowhere, "--log-level", "Debug", "--logs-directory", folder]);

        Assert.Contains("Command-line arguments: [upload", run.Output);
        Assert.DoesNotContain("plain-secret-7", run.Output);
    }

    [Fact]
    public void An_ini_configuration_file_exits_10()
    {
        var folder = TempFolder("cli-ini-");
        var ini = Write(folder, "config.ini", "[General]\nProjectName=p\n");

        // The configuration file is the only unusual argument, so exit 10 is tied to the .ini
        // file.
        var run = Run(["offline", "-s", folder, "-n", "ini", "-r", Path.Combine(folder, "out.json"), "-c", ini]);

        Assert.True(run.ExitCode == 10, run.ToString());
        Assert.Contains("not supported", run.Output);
    }

    [Fact]
    public void A_yaml_configuration_given_as_option_equals_value_supplies_the_project_name_and_logs_directory()
    {
        var folder = TempFolder("cli-yaml-");
        var logs = Path.Combine(folder, "my-logs");
        // The file name contains a space, which checks that --config-path=value keeps the whole
        // path.
        var yaml = Write(folder, "my config.yml", $"ProjectName: from-yaml\nLogsDirectory: {logs}\n");
        var results = Path.Combine(folder, "results");

        // No -n is given, so the project name must come from the YAML file.
        var run = Run(["offline", "-s", folder, $"--config-path={yaml}", $"--resolver-result-path={results}"]);

        Assert.True(run.ExitCode == 0, run.ToString());
        Assert.Contains($"Writing logs to {logs}", run.Output);
        Assert.NotEmpty(Directory.GetFiles(logs, "*", SearchOption.AllDirectories));
        // A results folder gets a file named after the project.
        Assert.Matches(@"/from-yaml-sca-[0-9-]+\.json$", Assert.Single(Directory.GetFiles(results)));
    }
}
