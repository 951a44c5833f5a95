/*
 * Declares the optional SAST command line options and copies them, together with three file-only
 * timing settings, into a ScaResolverConfiguration. Each option value is passed to Or, with the
 * matching configuration file value as the alternative. Nothing here checks that any SAST value
 * ends up set.
 */
using CommandLine;
using ScaResolver.Configuration;
using ScaResolver.Utils;

namespace ScaResolver.CommandLineArgs.CloudConfiguration
{
    public interface ISastConfigurationFlags
    {
        /// <summary>
        /// Every option here is Required = false, so the parser accepts a command line with none of
        /// them.
        /// </summary>
        [Option("cxuser", Required = false, HelpText = "SAST Authentication server username")]
        string SastUserName { get; set; }

        [Option("cxpassword", Required = false, HelpText = "SAST Authentication server password")]
        string SastPassword { get; set; }

        [Option("cxprojectid", Required = false, HelpText = "Id of the SAST project to use")]
        string SastProjectId { get; set; }

        [Option("cxprojectname", Required = false, HelpText = "Name of the SAST project to use")]
        string SastProjectName { get; set; }

        [Option("cxserver", Required = false, HelpText = "URL of the SAST server endpoint")]
        string SastServer { get; set; }
    }

    public static class SastConfigurationFlagsExtensions
    {
        /// <summary>
        /// Performs no required-value checks, unlike HandleScaConfiguration, so the SAST properties
        /// get whatever Or returns.
        /// </summary>
        public static void HandleSastConfiguration(this ISastConfigurationFlags flags,
            ScaResolverConfiguration configurationsToBePopulated, IScaResolverConfiguration configurationFile)
        {
            configurationsToBePopulated.SastUserName = flags.SastUserName.Or(configurationFile.SastUserName);
            configurationsToBePopulated.SastPassword = flags.SastPassword.Or(configurationFile.SastPassword);
            configurationsToBePopulated.SastProjectId = flags.SastProjectId.Or(configurationFile.SastProjectId);
            configurationsToBePopulated.SastProjectName = flags.SastProjectName.Or(configurationFile.SastProjectName);
            configurationsToBePopulated.SastServer = flags.SastServer.Or(configurationFile.SastServer);
            // No option exists for these three values, so they are always copied straight from the
            // configuration file object.
            configurationsToBePopulated.OldResultsThresholdMinutes = configurationFile.OldResultsThresholdMinutes;
            configurationsToBePopulated.EngineResultsSendTimeOutMinutes = configurationFile.EngineResultsSendTimeOutMinutes;
            configurationsToBePopulated.EngineResultsReceiveTimeOutMinutes = configurationFile.EngineResultsReceiveTimeOutMinutes;
        }
    }
}
