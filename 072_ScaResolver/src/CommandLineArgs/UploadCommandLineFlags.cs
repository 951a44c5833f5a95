/*
 * Defines the "upload" verb options for sending an existing resolver results file. It inherits
 * only the common options, so it has no scan path or source-resolver settings. Instead it repeats
 * the online verb's server, credential, SAST, report and proxy options and adds a manifests path.
 */
using System.Collections.Generic;
using CommandLine;
using ScaAppClient.ServiceClients.ReportExporter.Enums;

namespace ScaResolver.CommandLineArgs
{
    /// <summary>
    /// Not the default verb, so it runs only when "upload" is named.
    /// </summary>
    [Verb("upload", isDefault: false, HelpText = "Send the resolved dependencies to the cloud.")]
    public sealed class UploadCommandLineFlags : CommonCommandLineFlags
    {
        /// <summary>
        /// Shares the short name -r with the offline verb; each verb is parsed on its own, so the
        /// two do not clash.
        /// </summary>
        [Option('r', "resolver-result-path", HelpText = "Path to the file to read ScaResolver results")]
        public string ResolverResultPath { get; set; }

        [Option("server-url", HelpText = "URL of the ScaApp API endpoint")]
        public string ServerUrl { get; set; }

        [Option("authentication-server-url", HelpText = "URL of the authentication server endpoint")]
        public string AuthenticationServerUrl { get; set; }

        [Option("severity-threshold", HelpText = "The vulnerability severity level from which to return an error exit code")]
        public SeverityThreshold SeverityThreshold { get; set; }

        [Option('a', "account", HelpText = "Authentication server account")]
        public string Account { get; set; }

        [Option('u', "username", HelpText = "Authentication server username")]
        public string Username { get; set; }

        /// <summary>
        /// Required, as it is on the online verb.
        /// </summary>
        [Option('p', "password", Required = true, HelpText = "Authentication server password")]
        public string Password { get; set; }

        /// <summary>
        /// Split on commas into separate team names.
        /// </summary>
        [Option('t', "project-teams", Separator = ',', HelpText = "Comma separated teams to be assigned to the project")]
        public ICollection<string> ProjectTeams { get; set; }

        [Option("manifests-path", HelpText = "If set, the manifest files in the path will be uploaded")]
        public string ManifestsPath { get; set; }

        [Option("cxuser", Required = false, HelpText = "SAST Authentication server username")]
        public string SastUserName { get; set; }

        [Option("cxpassword", Required = false, HelpText = "SAST Authentication server password")]
        public string SastPassword { get; set; }

        [Option("cxprojectid", Required = false, HelpText = "Id of the SAST project to use")]
        public string SastProjectId { get; set; }

        [Option("cxprojectname", Required = false, HelpText = "Name of the SAST project to use")]
        public string SastProjectName { get; set; }

        [Option("cxserver", Required = false, HelpText = "URL of the SAST server endpoint")]
        public string SastServer { get; set; }

        /// <summary>
        /// The report defaults match the online verb: "reports", None, All and Json.
        /// </summary>
        [Option("report-path", Required = false, HelpText = "Path to the exported reports", Default = "reports")]
        public string ReportPath { get; set; }

        [Option("report-type", Required = false, Separator = ',', HelpText = "Report type to be exported. Available: Risk, CycloneDx", Default = new[] { ScaAppClient.ServiceClients.ReportExporter.Enums.ReportType.None })]
        public ICollection<ReportType> ReportType { get; set; }

        [Option("report-content", Required = false, Separator = ',', HelpText = "Report content to be exported. Available: All, Packages, Vulnerabilities, Licenses", Default = new[] { ScaAppClient.ServiceClients.ReportExporter.Enums.ReportContent.All })]
        public ICollection<ReportContent> ReportContent { get; set; }

        [Option("report-extension", Required = false, Separator = ',', HelpText = "Report extensions to be exported. Available: Json, Xml, Csv, Pdf", Default = new[] { ScaAppClient.ServiceClients.ReportExporter.Enums.ReportExtension.Json })]
        public ICollection<ReportExtension> ReportExtension { get; set; }
        
        /// <summary>
        /// Declared again here because this verb does not derive from
        /// SourceResolverCommandLineFlags. Values are space-separated tokens, and one or two are
        /// accepted when the option is given.
        /// </summary>
        [Option("proxies", HelpText = "Proxies to be used (at least 1 and no more than 2)", Required = false, Min = 1, Max = 2)]
        public ICollection<string> Proxies { get; set; }
    }
}
