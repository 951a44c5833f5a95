/*
 * Runs the command-line scanner: it parses options into a configuration, starts logging, builds an
 * Autofac container for the chosen mode, and then runs an offline scan, an upload of saved
 * resolver results, or an online scan, printing summaries and ending with an exit code. Static
 * state has to be filled in order: InitLogger sets _logger, LogToolInfo sets
 * _scaResolverVersionInfo, and both run before RunLogic, whose scan paths and container
 * registrations read them. Most failure paths end in BypassExitCode, which turns any exit code
 * into 0 when the configuration asks for it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using CommandLine;
using ImageResolver;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using Peldera.Logging.Logger;
using Peldera.MicroserviceCommunication.Mvc.Autofac;
using Peldera.SastCorrelationInfra;
using Peldera.SastCorrelationInfra.Interfaces;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.ScaResolver;
using Peldera.SourceResolver.TempFolderManagement;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using RestSharp.Extensions;
using ScaAppClient;
using ScaAppClient.Exceptions;
using ScaAppClient.ServiceClients.AccessControl;
using ScaAppClient.ServiceClients.BffClient.RiskReport;
using ScaAppClient.ServiceClients.ReportExporter;
using ScaAppClient.ServiceClients.RiskReport.DTO;
using ScaResolver.CommandLineArgs.CloudConfiguration;
using ScaResolver.CommandLineArgs.GeneralConfigurations;
using ScaResolver.Configuration;
using ScaResolver.Configuration.Sast;
using ScaResolver.ScanExecutor;
using ScaResolver.ScanExecutor.Sast;
using ScaResolver.Utils;
using ScaResolver.Verbs;
using ScaResolver.Versioning;
using SastClientConfiguration = ScaResolver.Configuration.Sast.SastClientConfiguration;
using ISastClientConfiguration = Peldera.SastCorrelationInfra.Interfaces.ISastClientConfiguration;
using LogLevel = Serilog.Events.LogEventLevel;

namespace ScaResolver
{
    public static class Program
    {
        /// <summary>
        /// Set by InitLogger and null until then, which is why Main's outer catch and
        /// BypassExitCode call it with the null-conditional operator.
        /// </summary>
        private static IExtendedLogger _logger;
        /// <summary>
        /// Set by LogToolInfo; RunOnlineLogic and RunUploadLogic read its Version, so it must be
        /// filled before RunLogic runs.
        /// </summary>
        private static ScaResolverVersionInfo _scaResolverVersionInfo;
        /// <summary>
        /// Created at the start of Main and shared by the configuration provider and LogToolInfo.
        /// </summary>
        private static IScaResolverVersionInfoProvider _scaResolverVersionInfoProvider;

        public static void Main(string[] args)
        {
            // Calls UseApm on an application builder over an empty service provider; the builder
            // is not kept afterwards.
            new ApplicationBuilder(new ServiceCollection().BuildServiceProvider()).UseApm();
            _scaResolverVersionInfoProvider = new ScaResolverVersionInfoProvider();
            var configProvider =
                new CliConfigurationProvider(new ConfigurationLoader(), new CommandLineArgumentsProcessor(),
                    _scaResolverVersionInfoProvider);
            // Stays null if GenerateExecutionOptions throws, so the two catches below exit with 5
            // without honouring the bypass flag.
            ScaResolverConfiguration opts = null;
            var errors = "";
            try
            {
                opts = configProvider.GenerateExecutionOptions(args, null);
                // Configuration errors are kept in errors and logged as a warning only once the
                // logger exists, in LogInvalidConfigurationYaml.
                if (opts.Errors != null)
                {
                    errors = opts.Errors;
                }
            }
            catch (OperationCanceledException)
            {
                BypassExitCode(opts, 5);
                return;
            }
            catch (ArgumentException e)
            {
                // No logger is set up yet at this point, so the message goes straight to the
                // console; both early catches exit with code 5.
                Console.WriteLine(e.Message);
                BypassExitCode(opts, 5);
                return;
            }

            try
            {
                // Order matters: InitLogger sets _logger, which every later step logs through, and
                // LogToolInfo sets the version info that the online and upload scans send.
                InitLogger(opts);
                LogToolInfo(args, opts);
                LogInvalidConfigurationYaml(configProvider.IsConfigurationValid, errors);

                // An unsupported configuration exits with 10 after a half-second wait, calling
                // Environment.Exit directly, so the bypass flag does not change this code.
                if (!configProvider.IsConfigurationSupported)
                {
                    _logger.Error("The configuration file provided is not supported. Please update the configuration file to Yaml format. If using the ini format note that it has been deprecated and not supported since 28 February 2023.");
                    Task.Delay(500).Await();
                    Environment.Exit(10);
                }

                RunLogic(opts).Await();
            }
            catch (Exception e)
            {
                // Catches failures outside RunLogic's own handlers, such as logger setup; _logger
                // may still be null here, and the exit code is 4.
                Console.WriteLine(@"An unexpected error occured: " + e.Message);
                _logger?.Debug(e.StackTrace);
                BypassExitCode(opts, 4);
            }
        }

        private static void LogInvalidConfigurationYaml(bool isValidConfiguration, string yamlExceptionMessage)
        {
            // Returns at once for a valid configuration; otherwise the stored error text is
            // appended to a warning and the run continues.
            if (isValidConfiguration)
                return;

            _logger.Warning(
                "The configuration file provided contains errors. " + yamlExceptionMessage);
        }

        /// <summary>
        /// Ends the process: with a non-null configuration whose BypassExitCode flag is set it
        /// prints a notice and exits with 0, otherwise it exits with exitCode. Environment.Exit
        /// does not return, so no code after a call to this method runs; callers rely on that to
        /// stop after a failed status, a policy violation or an exceeded threshold.
        /// </summary>
        private static void BypassExitCode(ScaResolverConfiguration config, int exitCode)
        {
            if (config != null && config.BypassExitCode)
            {
                _logger?.Warning("Exit code overriden!");
                Console.WriteLine("\nExit code overriden!");
                Environment.Exit(0);
            }

            Environment.Exit(exitCode);
        }

        /// <summary>
        /// Builds the container for the configured mode and dispatches; any mode other than Offline
        /// and Upload takes the online path. Each exception type maps to an exit code: 7 for temp
        /// folder and forbidden errors, 3 for the three authentication errors, the exception's own
        /// ErrorCode for ScanExecutionException, and 4 for other ScaAppClientException and any
        /// other exception.
        /// </summary>
        private static async Task RunLogic(ScaResolverConfiguration opts)
        {
            try
            {
                // Registrations depend on the mode, so the executor each branch resolves must be
                // one that CreateContainer registered for that same mode.
                var container = CreateContainer(opts, opts.Mode);
                switch (opts.Mode)
                {
                    case ExecutionMode.Offline:
                        await RunOfflineLogic(container, opts);
                        break;
                    case ExecutionMode.Upload:
                        await RunUploadLogic(container, opts);
                        break;
                    default:
                        await RunOnlineLogic(container, opts);
                        break;
                }
            }
            catch (TempFolderCreationException e)
            {
                e.LogError(_logger);
                BypassExitCode(opts, 7);
            }
            catch (UnexpectedAuthenticationResponseException e)
            {
                _logger.Error("Error while trying to authenticate: " + e.Message);
                _logger.Debug(e.StackTrace);

                BypassExitCode(opts, 3);
            }
            catch (AuthenticationFailedException e)
            {
                _logger.Error("Error while trying to authenticate: " + e.Message);
                _logger.Debug(e.StackTrace);

                BypassExitCode(opts, 3);
            }
            catch (SsoNotSupportedException e)
            {
                _logger.Error("Error while trying to authenticate " + e.Message);
                _logger.Debug(e.StackTrace);

                BypassExitCode(opts, 3);
            }
            catch (ScanExecutionException e)
            {
                _logger.Error(e.Message, e);
                _logger.Debug(e.StackTrace);

                BypassExitCode(opts, (int)e.ErrorCode);
            }
            catch (ForbiddenException e)
            {
                _logger.Error(e.Message, e);
                _logger.Debug(e.StackTrace);

                BypassExitCode(opts, 7);
            }
            catch (ScaAppClientException e)
            {
                // C# rejects a catch placed after one for its base type, so any new, more specific
                // handler belongs above this one and the final Exception handler stays last.
                _logger.Error(e.Message, e);
                _logger.Debug(e.StackTrace);

                BypassExitCode(opts, 4);
            }
            catch (Exception e)
            {
                // Only the message is logged at Error level; the stack trace goes to Debug.
                _logger.Error("Scan failed: " + e.Message);
                _logger.Debug(e.StackTrace);

                BypassExitCode(opts, 4);
            }
        }

        /// <summary>
        /// Online mode builds credentials, runs the full scan through CloudScanExecutor with local
        /// scan arguments, SAST arguments, private dependency info, tags and container options, and
        /// then hands the result to RunCloudLogic for reporting and build-breaking checks.
        /// </summary>
        private static async Task RunOnlineLogic(IComponentContext container, ScaResolverConfiguration opts)
        {
            var accessControlCredentials = CreateAccessControlCredentials(opts);
            var scanExecutor = container.Resolve<CloudScanExecutor>();

            _logger.Info($"Starting scan from: {opts.ScanPath}");

            var reportResult = await scanExecutor.ScanProjectAsync(
                opts.ProjectName,
                opts.ScanPath,
                scanArguments: GenerateScanArguments(opts),
                accessControlCredentials: accessControlCredentials,
                scaAppUrl: opts.ScaAppUrl,
                saveEvidencePath: opts.SaveEvidencePath,
                disableCloudAnalysis: opts.DisableEvidenceCloudAnalysis,
                noUploadManifest: opts.NoUploadManifest,
                sastScanArguments:
                new SastScanArguments
                {
                    SastUserName = opts.SastUserName, SastPassword = opts.SastPassword, SastServer = opts.SastServer,
                    SastProjectId = opts.SastProjectId, SastProjectName = opts.SastProjectName
                },
                version: _scaResolverVersionInfo.Version,
                privateDependencyInfo: GeneratePrivateDependencyInfo(opts),
                scanTags: opts.ScanTags,
                breakOnManifestFailure: opts.BreakOnManifestFailure,
                saveContainersPath: opts.ContainersResultPath,
                enableContainerScan: opts.EnableContainerScan,
                containerImages: opts.ContainersImages);

            await RunCloudLogic(container, reportResult, opts);
        }

        /// <summary>
        /// Reads the three private-dependency values through EnvironmentVariableOrValue, passes the
        /// type to PrivateDependencyType.Validate, and wraps all three in one object; both the
        /// online and offline paths use it, the upload path does not.
        /// </summary>
        private static PrivateDependencyInfo GeneratePrivateDependencyInfo(IMultiSourceConfiguration opts)
        {
            var depName = opts.PrivateDependencyName.EnvironmentVariableOrValue();
            var depVersion = opts.PrivateDependencyVersion.EnvironmentVariableOrValue();
            var depType = opts.PrivateDependencyType.EnvironmentVariableOrValue();

            PrivateDependencyType.Validate(depType);

            return new PrivateDependencyInfo(depName, depVersion, depType);
        }

        /// <summary>
        /// Offline mode needs no credentials or cloud client: it scans locally through
        /// OfflineScanExecutor, passing ResolverResultPath and SastResultPath, then prints the
        /// summary and the saved paths. It downloads no reports and checks neither policies nor the
        /// severity threshold.
        /// </summary>
        private static async Task RunOfflineLogic(IComponentContext container, ScaResolverConfiguration opts)
        {
            var scanExecutor = container.Resolve<OfflineScanExecutor>();

            _logger.Info($"Starting scan from: {opts.ScanPath}");

            var result = await scanExecutor.ScanProject(
                opts.ScanPath,
                opts.ResolverResultPath,
                opts.BreakOnManifestFailure,
                scanArguments: GenerateScanArguments(opts),
                sastScanArguments:
                new SastScanArguments()
                {
                    SastServer = opts.SastServer, SastUserName = opts.SastUserName, SastPassword = opts.SastPassword,
                    SastProjectId = opts.SastProjectId, SastProjectName = opts.SastProjectName,
                    SastResultPath = opts.SastResultPath
                },
                privateDependencyInfo: GeneratePrivateDependencyInfo(opts),
                containerResultsPath: opts.ContainersResultPath,
                enableContainerScan: opts.EnableContainerScan,
                containerImages: opts.ContainersImages);

            _logger.Info($"Scan Id: {result.ScanId}");
            // A non-successful status exits with 4 through BypassExitCode, so the summary below is
            // printed only for a successful scan.
            if (result.ScanStatusCode != ScanStatusCode.Success)
            {
                _logger.Info($"Scan was not successful with status: {result.ScanStatusCode}");
                BypassExitCode(opts, 4);
            }


            PrintScanSummary(result, opts);
            PrintReportLink(result);

            // Each notice is printed only when its path is non-blank.
            if (!opts.ResolverResultPath.IsNullOrWhitespace())
                Console.WriteLine($"Resolved packages information was saved in the {opts.ResolverResultPath} file.");

            if (!opts.ContainersResultPath.IsNullOrWhitespace())
                Console.WriteLine(
                    $"Resolved container packages information was saved in to {opts.ContainersResultPath}.");
        }

        /// <summary>
        /// Upload mode sends the results at ResolverResultPath, together with the manifests and
        /// container results paths, through UploadScanFromFileAsync instead of running a scan,
        /// which is why the log line names that file. Reporting then follows the same RunCloudLogic
        /// path as online mode.
        /// </summary>
        private static async Task RunUploadLogic(IComponentContext container, ScaResolverConfiguration opts)
        {
            var accessControlCredentials = CreateAccessControlCredentials(opts);
            var scanExecutor = container.Resolve<CloudScanExecutor>();

            _logger.Info($"Starting scan from: {opts.ResolverResultPath}");

            var reportResult = await scanExecutor.UploadScanFromFileAsync(
                opts.ProjectName,
                opts.ScaAppUrl,
                opts.ManifestsPath,
                opts.ResolverResultPath,
                new SastScanArguments()
                {
                    SastServer = opts.SastServer, SastUserName = opts.SastUserName, SastPassword = opts.SastPassword,
                    SastProjectId = opts.SastProjectId, SastProjectName = opts.SastProjectName,
                    SastResultPath = opts.SastResultPath
                },
                accessControlCredentials,
                version: _scaResolverVersionInfo.Version,
                scanTags: opts.ScanTags,
                breakOnManifestFailure: opts.BreakOnManifestFailure,
                containersResultPath: opts.ContainersResultPath);

            await RunCloudLogic(container, reportResult, opts);
        }

        /// <summary>
        /// Shared tail of the online and upload paths, with steps in this order: status check (exit
        /// 4), risk warnings, scan and container summaries, report link, report download, policy
        /// check (exit 8), threshold check (exit 6). Because each exit ends the process, a
        /// break-build policy violation wins over an exceeded threshold, and reports have already
        /// been downloaded before either exit.
        /// </summary>
        private static async Task RunCloudLogic(IComponentContext container, ScaAppResult reportResult,
            ScaResolverConfiguration opts)
        {
            _logger.Info($"Scan Id: {reportResult.ScanId}");
            if (reportResult.ScanStatusCode != ScanStatusCode.Success)
            {
                _logger.Info($"Scan was not successful with status: {reportResult.ScanStatusCode}");
                BypassExitCode(opts, 4);
            }

            PrintRiskReportWarnings(reportResult.RiskReportWarnings);


            PrintScanSummary(reportResult, opts);
            PrintScanContainersResults(reportResult);
            PrintReportLink(reportResult);
            var riskReportExporter = container.Resolve<IRiskReportExporter>();
            await riskReportExporter.DownloadReports(reportResult.ScanId, opts.ProjectName, opts.ReportPath,
                opts.ReportType, opts.ReportExtension, opts.ReportContent);

            if (PolicyViolationCalculator.ShouldBreakBuild(reportResult.PolicyEvaluation))
            {
                // Collects every policy whose actions set BreakBuild so that each one can be
                // logged by name below.
                var policies = reportResult.PolicyEvaluation.Where(p => p.Actions.BreakBuild).ToList();
                // Example: two such policies give "Policies violated! ... defined policies ...",
                // while one gives "Policy violated! ... defined policy ...".
                var plural = policies.Count > 1 ? "policies" : "policy";
                _logger.Warning(
                    $"{plural.ToPascalCase(CultureInfo.InvariantCulture)} violated! Scan indicates your project is violating defined {plural} with breaking build");
                foreach (var policy in policies)
                {
                    _logger.Warning($"{policy.Name} violated!");
                }

                BypassExitCode(opts, 8);
            }

            // Reached only when no break-build policy was violated, since that case has already
            // exited with 8.
            if (ScanRiskCalculator.IsThresholdExceeded(reportResult.RiskReportSummary, opts.SeverityThreshold))
            {
                _logger.Warning(
                    $"Threshold exceeded! Scan indicates your project has vulnerabilities with severity {opts.SeverityThreshold}, exceeding your predefined threshold." +
                    "Review report for more detailed information");
                BypassExitCode(opts, 6);
            }
        }

        /// <summary>
        /// Builds the local resolver arguments from the configuration: local resolution is always
        /// on, partial results are always off, and the other fields are copied from the options. A
        /// set PythonVersion becomes a one-entry map under the key "*" and an unset one an empty
        /// map, while ParameterSanitization is true only when DisableParameterSanitization equals
        /// false.
        /// </summary>
        private static ScanArguments GenerateScanArguments(ScaResolverConfiguration opts)
        {
            return
                new ScanArguments
                {
                    ShouldResolveDependenciesLocally = true,
                    ExcludePatterns = new ScanFilePattern(opts.ExcludePatterns),
                    OverrideDefaultExcludePattern = opts.OverrideDefaultExcludes,
                    ShouldResolvePartialResults = false,
                    IgnoreDevDependencies = opts.IgnoreDevDependencies,
                    IgnoreTestDependencies = opts.IgnoreTestDependencies,
                    ProjectRelativePathsToPythonVersionsMapping = opts.PythonVersion == null
                        ? new Dictionary<string, PythonVersion>()
                        : new Dictionary<string, PythonVersion>
                        {
                            { "*", opts.PythonVersion.Value }
                        },
                    ExtractArchives = opts.ExtractArchives,
                    ExtractDepth = opts.ExtractDepth,
                    AdditionalScanArguments = opts.AdditionalScanArguments,
                    GradleDevDependenciesScopes = opts.GradleDevDependenciesScopes,
                    GradlePluginDependenciesScopes = opts.GradlePluginDependenciesScopes,
                    GradleIncludedScopes = opts.GradleIncludeScopes,
                    GradleExcludedScopes = opts.GradleExcludedScopes,
                    GradleModulesToIgnore = opts.GradleModulesToIgnore,
                    GradleModulesToInclude = opts.GradleModulesToInclude,
                    Proxies = opts.Proxies,
                    NugetCliPath = opts.NugetCliPath,
                    NetRcPath = opts.NetRcPath,
                    IvyReportTarget = opts.IvyReportTarget,
                    IvyReportFilesDir = opts.IvyReportFilesDir,
                    PipDepTreeVersion = opts.PipDepTreeVersion,
                    GraphvizVersion = opts.GraphvizVersion,
                    AdditionalManifestPatterns = opts.AdditionalManifestPatterns,
                    ParameterSanitization = opts.DisableParameterSanitization == false
                };
        }

        /// <summary>
        /// Logs each warning's code, with its code and affected files attached as additional info;
        /// a null or empty collection logs nothing.
        /// </summary>
        private static void PrintRiskReportWarnings(IReadOnlyCollection<RiskReportWarningDto> riskReportWarnings)
        {
            if (riskReportWarnings.IsNullOrEmpty()) return;

            foreach (var warning in riskReportWarnings)
                _logger.Warning($"Scan warning: {warning.WarningCode}",
                    additionalInfo: new { warning.WarningCode, warning.AffectedFiles });
        }

        /// <summary>
        /// Waits half a second, then prints one console block. The summary section appears only
        /// when the report has a risk summary, and missing legal risk counts print as 0. Each
        /// violated policy is listed with the names of its violated rules joined by commas; for
        /// example, policy P with violated rules R1 and R2 prints "P:", two tabs and "R1, R2". The
        /// cloud-analysis and saved-evidence notes print whether or not a summary exists.
        /// </summary>
        private static void PrintScanSummary(ScaAppResult result, IMultiSourceConfiguration opts)
        {
            Task.Delay(500).Await();
            var summaryDto = result.RiskReportSummary?.RiskSummary;
            var policyDto = result.PolicyEvaluation;

            var sb = new StringBuilder();

            sb.AppendLine().AppendLine();

            if (summaryDto is not null)
            {
                sb.AppendLine("################################## Scan Summary ##################################")
                    .AppendLine($"Dependencies Found :\t\t\t{summaryDto.TotalPackages} " +
                                $"(from which {summaryDto.DirectPackages} are direct)")
                    .AppendLine().AppendLine($"Critical severity vulnerabilities:\t{summaryDto.CriticalVulnerabilityCount}")
                    .AppendLine($"High severity vulnerabilities:\t\t{summaryDto.HighVulnerabilityCount}")
                    .AppendLine($"Medium severity vulnerabilities:\t{summaryDto.MediumVulnerabilityCount}")
                    .AppendLine($"Low severity vulnerabilities:\t\t{summaryDto.LowVulnerabilityCount}")
                    .AppendLine($"Info severity vulnerabilities:\t\t{summaryDto.InfoVulnerabilityCount}")
                    .AppendLine().AppendLine($"Outdated packages: \t\t\t{summaryDto.TotalOutdatedPackages}")
                    .AppendLine($"Vulnerable packages: \t\t\t{summaryDto.VulnerablePackages}")
                    .AppendLine($"Critical severity packages: \t\t{summaryDto.CriticalVulnerablePackages}")
                    .AppendLine($"High severity packages: \t\t{summaryDto.HighVulnerablePackages}")
                    .AppendLine($"Medium severity packages: \t\t{summaryDto.MediumVulnerablePackages}")
                    .AppendLine($"Low severity packages: \t\t\t{summaryDto.LowVulnerablePackages}")
                    .AppendLine($"Info severity packages: \t\t{summaryDto.InfoVulnerablePackages}").AppendLine()
                    .AppendLine($"Total packages with legal risk: \t{summaryDto.TotalPackagesWithLegalRisk}")
                    .AppendLine("Critical legal risks: \t\t\t" + (summaryDto.LegalRisksCount?.CriticalCount ?? 0))
                    .AppendLine("High legal risks: \t\t\t" + (summaryDto.LegalRisksCount?.HighCount ?? 0))
                    .AppendLine("Medium legal risks: \t\t\t" + (summaryDto.LegalRisksCount?.MediumCount ?? 0))
                    .AppendLine("Low legal risks: \t\t\t" + (summaryDto.LegalRisksCount?.LowCount ?? 0))
                    .AppendLine("Info legal risks: \t\t\t" + (summaryDto.LegalRisksCount?.InfoCount ?? 0));

                if (policyDto.Any(p => p.IsViolated))
                {
                    sb.AppendLine().AppendLine($"Violated policies found:").AppendLine();
                    foreach (var p in policyDto.Where(p => p.IsViolated))
                    {
                        sb.AppendLine(
                            $"{p.Name}:\t\t{string.Join(", ", p.Rules.Where(r => r.IsViolated).Select(r => r.Name))}");
                    }
                }

                sb.AppendLine("##################################################################################");
            }

            if (opts.DisableEvidenceCloudAnalysis)
                sb.AppendLine(
                    "Resolved packages were not analyzed in the cloud, omit the '-l/--disable-cloud-analysis' flag to perform the analysis.");

            if (!opts.SaveEvidencePath.IsNullOrWhitespace())
                sb.AppendLine(
                    $"Resolved packages information was saved in the {opts.SaveEvidencePath} file.");

            Console.WriteLine(sb);
        }

        /// <summary>
        /// Prints the link only when the report URL is non-blank.
        /// </summary>
        private static void PrintReportLink(ScaAppResult result)
        {
            if (!result.RiskReportUrl.IsNullOrWhitespace())
                Console.WriteLine($"Full report available at: {result.RiskReportUrl}");
        }

        /// <summary>
        /// Returns before the half-second wait when the report has no container summary, so nothing
        /// is printed then; otherwise it prints five container severity counts, with Unknown in
        /// place of Info.
        /// </summary>
        private static void PrintScanContainersResults(ScaAppResult result)
        {
            var containersRiskReportSummary = result?.RiskReportSummary?.ContainersRiskSummary;

            if (containersRiskReportSummary is null)
                return;

            Task.Delay(500).Await();
            var sb = new StringBuilder();

            sb.AppendLine().AppendLine(
                    "####################### Containers Vulnerabilities Results #######################").AppendLine()
                .AppendLine(
                    $"Critical severity containers vulnerabilities:\t\t{containersRiskReportSummary.CriticalVulnerabilityCount}")
                .AppendLine(
                    $"High severity containers vulnerabilities:\t\t{containersRiskReportSummary.HighVulnerabilityCount}")
                .AppendLine(
                    $"Medium severity containers vulnerabilities:\t\t{containersRiskReportSummary.MediumVulnerabilityCount}")
                .AppendLine(
                    $"Low severity containers vulnerabilities:\t\t{containersRiskReportSummary.LowVulnerabilityCount}")
                .AppendLine(
                    $"Unknown severity containers vulnerabilities:\t\t{containersRiskReportSummary.UnknownVulnerabilityCount}")
                .AppendLine("##################################################################################")
                .AppendLine();

            Console.WriteLine(sb);
        }


        /// <summary>
        /// A non-empty SSO provider name selects SSO credentials with the account, and username and
        /// password are then ignored; otherwise username, password and account are used.
        /// </summary>
        private static AccessControlCredentials CreateAccessControlCredentials(IMultiSourceConfiguration opts)
        {
            if (!opts.SsoProviderName.IsNullOrEmpty())
            {
                return new AccessControlCredentials(opts.SsoProviderName, opts.Account);
            }

            return new AccessControlCredentials(opts.Username, opts.Password, opts.Account);
        }

        /// <summary>
        /// Offline mode registers only OfflineScanExecutor, while other modes register the client
        /// module, the client and CloudScanExecutor, so resolving CloudScanExecutor from an offline
        /// container fails in Autofac. All remaining registrations are shared by both modes.
        /// </summary>
        private static ILifetimeScope CreateContainer(IScaAppClientConfiguration scaAppClientConfiguration,
            ExecutionMode mode)
        {
            var builder = new ContainerBuilder();

            if (mode == ExecutionMode.Offline)
            {
                builder.RegisterType<OfflineScanExecutor>();
            }
            else
            {
                builder.RegisterModule(new ScaAppClientRegistrar(scaAppClientConfiguration));
                builder.RegisterType<ScaAppClient.ScaAppClient>().As<IScaAppClient>();
                builder.RegisterType<CloudScanExecutor>();
            }

            builder.RegisterMicroserviceCommunication(true);
            RegisterSastConfigurations(builder, scaAppClientConfiguration);
            builder.RegisterType<SastService>().AsImplementedInterfaces();
            builder.RegisterImageResolver(false);
            // These lambdas read the static _logger when a component is resolved, so InitLogger
            // must have run before RunLogic resolves anything.
            builder.Register(_ => new ClientProxyService(scaAppClientConfiguration, _logger))
                .As<IClientProxyService>();
            builder.RegisterModule<ScaResolverRegistrar>();
            builder.Register(_ => _logger).AsImplementedInterfaces();
            // Components receive CancellationToken.None, and under Autofac's default lifetime each
            // resolution of HttpClient creates a new instance.
            builder.Register(_ => CancellationToken.None).AsSelf();
            builder.Register(_ => new HttpClient()).As<HttpClient>();

            return builder.Build();
        }

        /// <summary>
        /// Registers the SAST pieces: a logger for SastServerProvider, the provider module, and two
        /// singletons built from the client configuration's minute values.
        /// </summary>
        private static void RegisterSastConfigurations(ContainerBuilder builder, IScaAppClientConfiguration scaAppClientConfiguration)
        {
            builder.Register(_ => LogManager.GetLogger(typeof(SastServerProvider)))
                .AsImplementedInterfaces();
            builder.RegisterModule<SastProviderRegistrar>();
            builder
                .Register(_ => new SastClientConfiguration()
                {
                    OldResultsThresholdMinutes = scaAppClientConfiguration.OldResultsThresholdMinutes,
                    EngineResultsSendTimeOut = scaAppClientConfiguration.EngineResultsSendTimeOutMinutes,
                    EngineResultsReceiveTimeOut = scaAppClientConfiguration.EngineResultsReceiveTimeOutMinutes
                })
                .As<ISastClientConfiguration>()
                .SingleInstance();
            // The old-results threshold is converted from minutes, so 90 becomes a TimeSpan of one
            // and a half hours; the fourth constructor argument is passed as null.
            builder
                .Register(ctx => new SastServerProvider(
                    ctx.Resolve<IClientsProvider>(),
                    LogManager.GetLogger(typeof(SastServerProvider)),
                    TimeSpan.FromMinutes(scaAppClientConfiguration.OldResultsThresholdMinutes),
                    null))
                .As<ISastServerProvider>()
                .SingleInstance();
        }

        /// <summary>
        /// Logs go under the path that SanitizePath builds from LogsDirectory and ProjectName.
        /// Quiet turns stdout off, and the level is passed as the LogLevel enum's name; _logger is
        /// fetched only after LogManager.Initialize.
        /// </summary>
        private static void InitLogger(ScaResolverConfiguration opts)
        {
            var logsPath = SanitizePath(opts.LogsDirectory, opts.ProjectName);
            Console.WriteLine($@"Writing logs to {logsPath}");
            LogManager.Initialize(new ExtendedLoggerFactory(
                new CustomLoggerConfiguration
                {
                    Pretty = true,
                    LogFileLocation = logsPath,
                    EnableStdout = !opts.Quiet,
                    LogEventLevel = opts.LogLevel.ToString(),
                    EnableMetrics = false
                }));
            _logger = LogManager.GetCurrentClassLogger();
        }

        /// <summary>
        /// Sets the version info first and logs the tool version, then stops unless the log level
        /// is Debug or lower; only in that case are the arguments logged, with password values
        /// masked.
        /// </summary>
        private static void LogToolInfo(IEnumerable<string> args, IMultiSourceConfiguration options)
        {
            _scaResolverVersionInfo = _scaResolverVersionInfoProvider.GetScaResolverVersion();
            _scaResolverVersionInfo.LogToolVersion(_logger);

            // Serilog orders Verbose below Debug, so Information and every higher level skip
            // argument logging.
            if (options.LogLevel > LogLevel.Debug)
                return;

            // The names to mask are read from the OptionAttribute on the Password and SastPassword
            // properties, so renaming those options keeps the masking in step.
            var passwordOptionAttributes = new[]
            {
                (OptionAttribute)Attribute.GetCustomAttribute(
                    typeof(IScaConfigurationFlags).GetProperty(nameof(IScaConfigurationFlags.Password))!,
                    typeof(OptionAttribute)),
                (OptionAttribute)Attribute.GetCustomAttribute(
                    typeof(ISastConfigurationFlags).GetProperty(nameof(ISastConfigurationFlags.SastPassword))!,
                    typeof(OptionAttribute))
            };

            // Folds the arguments into a bracketed string, carrying a flag that masks the argument
            // following a bare password option. Example, for an option whose long name is
            // password: ["--password", "abc", "-v"] gives "[--password ************* -v ]".
            var aggregateResult = args
                .Aggregate(
                    (sb: new StringBuilder("["), shouldHide: false),
                    (aggr, arg) =>
                    {
                        var (sb, shouldHide) = aggr;
                        if (shouldHide)
                            return (sb.Append("************* "), false);

                        var trimmedArg = arg.Trim();
                        // Catches values joined to the option: "--<long name>=value", matched
                        // case-insensitively, or "-<short name>value", matched case-sensitively
                        // and longer than the bare short form. With short name p, "-pabc" is
                        // masked but "-p" alone is not.
                        var hasJoinedPassword = passwordOptionAttributes.Any(x =>
                            (!string.IsNullOrEmpty(x.LongName) &&
                             trimmedArg.StartsWith("--" + x.LongName + "=", StringComparison.OrdinalIgnoreCase)) ||
                            (!string.IsNullOrEmpty(x.ShortName) && !trimmedArg.StartsWith("--") &&
                             trimmedArg.Length > x.ShortName.Length + 1 &&
                             trimmedArg.StartsWith("-" + x.ShortName, StringComparison.Ordinal)));
                        if (hasJoinedPassword)
                            return (sb.Append("************* "), false);

                        // A bare option, compared after stripping its leading dashes, is written
                        // out as is and flags the next argument for masking.
                        var shouldHideNextArg =
                            passwordOptionAttributes.Any(x => x.ShortName.EqualsIgnoreCase(arg.Trim().TrimStart('-')) ||
                                                              x.LongName.EqualsIgnoreCase(arg.Trim().TrimStart('-')));

                        return (sb.Append(arg).Append(' '), shouldHideNextArg);
                    }
                );

            var argsString = aggregateResult.sb.Append(']').ToString();

            // Falls back to the executing assembly when there is no entry assembly, then joins its
            // module name to the base directory for the log line.
            var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            var location = Path.Combine(AppContext.BaseDirectory, assembly.ManifestModule.ScopeName);

            _logger.Debug($"Command-line arguments: {argsString}, " +
                          $"working directory: {Directory.GetCurrentDirectory()}, " +
                          $"location: {location}");
        }

        /// <summary>
        /// A fully qualified directory is returned unchanged, without the file name and without
        /// being created. A relative one loses its leading dots and separators and is placed under
        /// the executable's folder, with the sanitized file name as a subfolder that is created if
        /// missing. For example, with '/' as separator, "./logs" and project app give the
        /// executable folder, then logs, then the sanitized form of app.
        /// </summary>
        private static string SanitizePath(string directory, string filename = null)
        {
            Ensure.NotNullOrWhitespace(nameof(directory), directory);

            if (Path.IsPathFullyQualified(directory)) return directory;

            var sanitizedFileName = filename != null ? Sanitizers.SanitizeFileName(filename) : null;
            var relativePath = directory.TrimStart(new[] { '.', Path.DirectorySeparatorChar });
            // With no main module file name, the base is empty and the combined path stays
            // relative to the working directory.
            var executablePath = Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName) ?? string.Empty;
            var localPath = Path.Combine(executablePath, relativePath, sanitizedFileName ?? string.Empty);

            if (!Directory.Exists(localPath))
            {
                Directory.CreateDirectory(localPath);
            }

            return localPath;
        }
    }
}
