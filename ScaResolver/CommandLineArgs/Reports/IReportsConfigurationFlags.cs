/*
 * Declares the report export options. Each list splits on commas and has a default, so with no
 * options the run asks for report type None, content All and extension Json under the path
 * "reports".
 */
using System.Collections.Generic;
using CommandLine;
using ScaAppClient.ServiceClients.ReportExporter.Enums;

namespace ScaResolver.CommandLineArgs.Reports
{
    public interface IReportsConfigurationFlags
    {
        [Option("report-path", Required = false, HelpText = "Path to the exported reports", Default = "reports")]
        string ReportPath { get; set; }

        [Option("report-type", Required = false, Separator = ',', HelpText = "Report type to be exported. Available: Risk", Default = new[] { ScaAppClient.ServiceClients.ReportExporter.Enums.ReportType.None })]
        ICollection<ReportType> ReportType { get; set; }

        [Option("report-content", Required = false, Separator = ',', HelpText = "Report content to be exported. Available: All, Packages, Vulnerabilities, Licenses, Policies", Default = new[] { ScaAppClient.ServiceClients.ReportExporter.Enums.ReportContent.All })]
        ICollection<ReportContent> ReportContent { get; set; }

        /// <summary>
        /// "--report-extension Json,Pdf" parses into two enum values; a name outside the enum fails
        /// parsing.
        /// </summary>
        [Option("report-extension", Required = false, Separator = ',', HelpText = "Report extensions to be exported. Available: Json, Xml, Csv, Pdf", Default = new[] { ScaAppClient.ServiceClients.ReportExporter.Enums.ReportExtension.Json })]
        ICollection<ReportExtension> ReportExtension { get; set; }
    }
}
