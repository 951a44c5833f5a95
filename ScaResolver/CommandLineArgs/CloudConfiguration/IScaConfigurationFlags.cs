/*
 * Declares the SCA service, account and project options and merges them with the configuration
 * file into a ScaResolverConfiguration. The three URLs and the account go through Or with the file
 * value and then through ThrowIfNull. Credentials are checked only when no SSO provider is set.
 * Teams and tags come from the command line alone.
 */
using System.Collections.Generic;
using System.Linq;
using CommandLine;
using Peldera.Infra;
using ScaResolver.Configuration;
using ScaResolver.Utils;

namespace ScaResolver.CommandLineArgs.CloudConfiguration
{
    public interface IScaConfigurationFlags
    {
        [Option("sca-app-url", HelpText = "URL of the ScaApp web application")]
        string ScaAppUrl { get; set; }

        [Option("server-url", HelpText = "URL of the ScaApp API endpoint")]
        string ServerUrl { get; set; }

        [Option("authentication-server-url", HelpText = "URL of the authentication server endpoint")]
        string AuthenticationServerUrl { get; set; }

        [Option('a', "account", HelpText = "Authentication server account")]
        string Account { get; set; }

        /// <summary>
        /// Nullable because a run with an SSO provider skips the username and password checks
        /// further down.
        /// </summary>
        [Option('u', "username", HelpText = "Authentication server username")]
        string? Username { get; set; }

        [Option('p', "password", HelpText = "Authentication server password")]
        string? Password { get; set; }

        /// <summary>
        /// With Separator ',', the parser splits "-t a,b" into two entries.
        /// </summary>
        [Option('t', "project-teams", Separator = ',', HelpText = "Comma separated teams to be assigned to the project")]
        ICollection<string> ProjectTeams { get; set; }

        /// <summary>
        /// The key:value shape is stated only in the help text; nothing here checks it.
        /// </summary>
        [Option("project-tags", Separator = ',', HelpText = "Comma separated tags (key:value) to be assigned to the project")]
        ICollection<string> ProjectTags { get; set; }

        [Option("scan-tags", Separator = ',', HelpText = "Comma separated tags to be assigned to the scan")]
        ICollection<string> ScanTags { get; set; }

        [Option("severity-threshold", Default = SeverityThreshold.None, HelpText = "The vulnerability severity level from which to return an error exit code (Info, Low, Medium, High, Critical)")]
        SeverityThreshold SeverityThreshold { get; set; }

        [Option("sso-provider", HelpText = "Name of the SSO provider to authenticate with (instead of username and password)")]
        string SsoProviderName { get; set; }
    }

    public static class ScaConfigurationFlagsExtensions
    {
        public static void HandleScaConfiguration(this IScaConfigurationFlags flags,
            ScaResolverConfiguration configurationsToBePopulated, IScaResolverConfiguration configurationFile)
        {
            // The name given to ThrowIfNull is the flag's property name, such as "ServerUrl", even
            // though the value could also have come from the file.
            configurationsToBePopulated.ServerUrl = flags.ServerUrl.Or(configurationFile.ServerUrl).ThrowIfNull(nameof(flags.ServerUrl));
            configurationsToBePopulated.AuthenticationServerUrl = flags.AuthenticationServerUrl.Or(configurationFile.AuthenticationServerUrl)
                .ThrowIfNull(nameof(flags.AuthenticationServerUrl));
            configurationsToBePopulated.ScaAppUrl = flags.ScaAppUrl.Or(configurationFile.ScaAppUrl).ThrowIfNull(nameof(flags.ScaAppUrl));
            configurationsToBePopulated.Account = flags.Account.Or(configurationFile.Account).ThrowIfNull(nameof(flags.Account));
            configurationsToBePopulated.SsoProviderName = flags.SsoProviderName.Or(configurationFile.SsoProviderName);
            configurationsToBePopulated.Username = flags.Username.Or(configurationFile.Username);
            configurationsToBePopulated.Password = flags.Password.Or(configurationFile.Password);
            // SsoProviderName must be assigned before this test. Example: "--sso-provider corp"
            // with no password skips the checks, while no provider and no password reaches the
            // Password check.
            if (configurationsToBePopulated.SsoProviderName.IsNullOrEmpty())
            {
                // The return value is discarded; the call is kept only for its check.
                configurationsToBePopulated.Username.ThrowIfNull(nameof(flags.Username));
                configurationsToBePopulated.Password.ThrowIfNull(nameof(flags.Password));
            }

            // Unlike the string merges, this call also passes None as a last default after the
            // file value.
            configurationsToBePopulated.SeverityThreshold = flags.SeverityThreshold.Or(configurationFile.SeverityThreshold, SeverityThreshold.None);
            // The configuration file's teams and tags are never read here; each list is built from
            // the flag value alone and materialized with ToList.
            configurationsToBePopulated.ProjectTeams = flags.ProjectTeams.Trim().EmptyIfNull().ToList();
            configurationsToBePopulated.ProjectTags = flags.ProjectTags.Trim().EmptyIfNull().ToList();
            configurationsToBePopulated.ScanTags = flags.ScanTags.Trim().EmptyIfNull().ToList();
        }
    }
}
