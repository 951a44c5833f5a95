/*
 * Runs the built CLI against a ScaCloud process started by CloudStandIn, which all tests in the
 * class share through IClassFixture. Each test writes a small yarn project with one package and
 * drives online or upload, then checks exit codes and output. The runs cover the summary and
 * report link, evidence-only runs, threshold exit 6, breaking policy exit 8 and its bypass, risk
 * report files, and upload's exits 3 and 11. Connection supplies the account, credentials,
 * configuration and one URL for every server option.
 */
using System.Diagnostics;
using Xunit;
using static ScaResolver.Tests.Program.ScaResolverCli;

namespace ScaResolver.Tests.Program;

/// <summary>stubs/ScaCloud started on a free loopback port, with one user (account demo, alice, secret).</summary>
public sealed class CloudStandIn : IDisposable
{
    private readonly Process _process;

    public CloudStandIn()
    {
        var start = new ProcessStartInfo(BuiltExecutable("stubs/ScaCloud", "ScaCloud"))
        {
            RedirectStandardOutput = true,
            UseShellExecute = false
        };
        // Port 0 lets the system pick a free port; the chosen address is read back from the first
        // output line.
        foreach (var arg in new[] { "--port", "0", "--user", "demo:alice:secret" })
            start.ArgumentList.Add(arg);
        _process = Process.Start(start)!;
        const string listening = "ScaCloud listening on ";
        // Blocks until the first line appears; if the process exits without output, ReadLine gives
        // null and the fixture fails.
        var line = _process.StandardOutput.ReadLine() ?? throw new InvalidOperationException("ScaCloud did not start");
        // Keeps the text after the listening prefix up to the first comma, trimmed, as the URL.
        Url = line[listening.Length..].Split(',')[0].Trim();
        // Written once per fixture in its own temp folder and passed with -c on every connection.
        Configuration = Write(TempFolder("cli-cloud-config-"), "Configuration.yml", "ScanReportWaitForFinishDelayInSeconds: 1\n");
    }

    public string Url { get; }

    /// <summary>A configuration file that polls the scan status every second.</summary>
    public string Configuration { get; }

    /// <summary>
    /// The password defaults to the registered one; passing another makes authentication fail,
    /// which the upload test uses for exit 3.
    /// </summary>
    public string[] Connection(string password = "secret") =>
    [
        "-a", "demo", "-u", "alice", "-p", password, "-c", Configuration,
        "--server-url", Url, "--authentication-server-url", Url, "--sca-app-url", Url
    ];

    public void Dispose()
    {
        _process.Kill();
        _process.Dispose();
    }
}

public sealed class CloudScanTests(CloudStandIn cloud) : IClassFixture<CloudStandIn>
{
    // Medium (jquery 3.4.1) and High (lodash 4.17.15) findings in the stand-in's advisories; its breaking policy is High.
    private static string Project(string package, string version)
    {
        // Each project sits in a new temp folder, so the scan name that Online builds from that
        // folder's name differs per test.
        var project = Path.Combine(TempFolder("cli-cloud-"), "project");
        WriteYarnProject(project, "web", package, version);
        return project;
    }

    private CliRun Online(string project, params string[] more) =>
        Run(["online", "-s", project, "-n", "cloud-" + Path.GetFileName(Path.GetDirectoryName(project)), .. cloud.Connection(), .. more]);

    [Fact]
    public void Online_prints_the_scan_summary_and_the_report_link()
    {
        var run = Online(Project("jquery", "3.4.1"));

        Assert.True(run.ExitCode == 0, run.ToString());
        Assert.Contains("Scan Summary", run.Output);
        Assert.Contains("Medium severity vulnerabilities:\t1", run.Output);
        Assert.Matches($@"Full report available at: {cloud.Url}/#/projects/[0-9a-f-]+/reports/[0-9a-f-]+/packages/all", run.Output);
    }

    [Fact]
    public void Online_with_disable_cloud_analysis_only_saves_the_evidence_file()
    {
        var project = Project("jquery", "3.4.1");
        var evidence = Path.Combine(Path.GetDirectoryName(project)!, "evidence.json");

        var run = Online(project, "-l", "--save-evidence-path", evidence);

        Assert.True(run.ExitCode == 0, run.ToString());
        Assert.Contains("Resolved packages were not analyzed in the cloud", run.Output);
        Assert.DoesNotContain("Scan Summary", run.Output);
        Assert.Contains("\"jquery\"", File.ReadAllText(evidence));
    }

    [Fact]
    public void Online_exits_6_when_a_finding_reaches_the_severity_threshold()
    {
        var run = Online(Project("jquery", "3.4.1"), "--severity-threshold", "Medium");

        Assert.True(run.ExitCode == 6, run.ToString());
        Assert.Contains("Threshold exceeded!", run.Output);
    }

    [Fact]
    public void Online_exits_8_on_a_violated_breaking_policy_and_0_with_bypass_exitcode()
    {
        var project = Project("lodash", "4.17.15");

        var run = Online(project);
        // The same project runs twice; the lodash finding meets the breaking policy, so only the
        // bypass flag changes the exit code to 0.
        var bypassed = Online(project, "--bypass-exitcode");

        Assert.True(run.ExitCode == 8, run.ToString());
        Assert.Contains("violated!", run.Output);
        Assert.True(bypassed.ExitCode == 0, bypassed.ToString());
        Assert.Contains("Exit code overriden!", bypassed.Output);
    }

    [Fact]
    public void Online_with_report_type_risk_writes_the_report_file()
    {
        var reports = TempFolder("cli-reports-");

        var run = Online(Project("jquery", "3.4.1"), "--report-type", "Risk", "--report-path", reports);

        Assert.True(run.ExitCode == 0, run.ToString());
        var report = Assert.Single(Directory.GetFiles(reports, "*", SearchOption.AllDirectories));
        Assert.Matches(@"SCA_RiskReport_[0-9a-f-]+\.json$", report);
        Assert.Contains("jquery", File.ReadAllText(report));
    }

    [Fact]
    public void Upload_sends_an_offline_result_a_wrong_password_exits_3_and_an_empty_result_file_exits_11()
    {
        var project = Project("jquery", "3.4.1");
        var result = Path.Combine(Path.GetDirectoryName(project)!, "result.json");
        // An offline run writes the result file that the upload runs then send; the empty file is
        // written next to it.
        var offline = Run(["offline", "-s", project, "-n", "upload-test", "-r", result]);
        Assert.True(offline.ExitCode == 0, offline.ToString());

        var upload = Run(["upload", "-r", result, "-n", "upload-test", .. cloud.Connection()]);
        var refused = Run(["upload", "-r", result, "-n", "upload-test", .. cloud.Connection("wrong")]);
        var empty = Run(["upload", "-r", Write(Path.GetDirectoryName(project)!, "empty.json", ""), "-n", "upload-test", .. cloud.Connection()]);

        Assert.True(upload.ExitCode == 0, upload.ToString());
        Assert.Contains("Medium severity vulnerabilities:\t1", upload.Output);
        Assert.True(refused.ExitCode == 3, refused.ToString());
        Assert.Contains("Error while trying to authenticate", refused.Output);
        Assert.True(empty.ExitCode == 11, empty.ToString());
        Assert.Contains("The resolver result provided is not in the correct format", empty.Output);
    }
}
