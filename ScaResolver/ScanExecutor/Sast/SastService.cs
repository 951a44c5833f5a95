/*
 * Runs a SAST scan through a proxy provider and keeps a project's exploitable-path setting in step
 * with the outcome. ScanSastScanAsync turns the arguments into a validated request, runs the scan
 * and returns its text. It returns an empty string when settings are missing or anything fails.
 * With a non-default SCA project id, the setting is enabled before a valid scan and disabled when
 * the scan is skipped or throws; the default id leaves settings untouched.
 */
using System;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SastCorrelationInfra.Interfaces;
using Peldera.SastCorrelationInfra.Model;
using ScaAppClient;
using ScaAppClient.ServiceClients.Settings.DTO;

namespace ScaResolver.ScanExecutor.Sast
{
    public sealed class SastService(ISastProxyProvider sastProxy, IExtendedLogger logger, IClientProxyService clientProxyService, IScaAppClient scaAppClient = null) : ISastService
    {
        private readonly ISastProxyProvider _sastProxy = sastProxy;
        /// <summary>
        /// Optional; ScanSastScanAsync reaches it, through ToggleExploitablePath, only for a
        /// non-default project id.
        /// </summary>
        private readonly IScaAppClient _scaAppClient = scaAppClient;
        private readonly IClientProxyService _clientProxyService = clientProxyService;
        private readonly IExtendedLogger _logger = logger;

        public async Task<string> ScanSastScanAsync(SastScanArguments arguments, string scanPath, Guid scaProjectId = default)
        {
            try
            {
                if (CreateAndValidateSastScanRequest(arguments, scanPath, out var scanRequest))
                {
                    _logger.Debug("On prem mode enabled, running with local SAST server mode");
                    if (!scaProjectId.Equals(default(Guid)))
                    {
                        await ToggleExploitablePath(scaProjectId, true);
                    }
                    // A null scan result is turned into an empty string, so this path never
                    // returns null.
                    return await _sastProxy.RunSastProxyScanAsync(scanRequest).ConfigureAwait(false) ?? string.Empty;
                }

                _logger.Warning("Invalid SAST settings, sast scan skipped");
                if (!scaProjectId.Equals(default(Guid)))
                {
                    await ToggleExploitablePath(scaProjectId, false);
                }
                return string.Empty;
            }
            catch (Exception exception)
            {
                _logger.Error("Unable to scan SAST scan", exception);
                // The disable attempt has its own handler, so a settings failure is logged without
                // replacing the empty result. A failure in the enable call before the scan also
                // lands here and triggers this disable.
                if (!scaProjectId.Equals(default(Guid)))
                {
                    try
                    {
                        await ToggleExploitablePath(scaProjectId, false);
                    }
                    catch (Exception toggleException)
                    {
                        _logger.Error("Unable to update exploitable path setting", toggleException);
                    }
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Reads the current settings and writes back only when the flag differs, so a project that
        /// already matches causes no upsert.
        /// </summary>
        public async Task ToggleExploitablePath(Guid scaProjectId, bool enableExploitablePath)
        {
            ProjectSettingsDto projectSettings = await _scaAppClient.GetProjectSettings(scaProjectId);
            if (projectSettings.EnableExploitablePath != enableExploitablePath)
            {
                projectSettings.EnableExploitablePath = enableExploitablePath;
                await _scaAppClient.UpsertProjectSettings(scaProjectId, projectSettings);
            }
        }

        /// <summary>
        /// Requires a user name, a password and at least one of project id or project name; the
        /// server address is not checked here. On failure scanRequest stays null and the reason is
        /// logged as a warning.
        /// </summary>
        private bool CreateAndValidateSastScanRequest(SastScanArguments arguments, string scanPath, out SastProxyScanRequest scanRequest)
        {
            scanRequest = null;
            if (string.IsNullOrEmpty(arguments.SastUserName))
            {
                _logger.Warning("Sast user name is empty");
                return false;
            }

            if (string.IsNullOrEmpty(arguments.SastPassword))
            {
                _logger.Warning("Sast password is empty");
                return false;
            }

            if (string.IsNullOrEmpty(arguments.SastProjectId) && string.IsNullOrEmpty(arguments.SastProjectName))
            {
                _logger.Warning("Sast project Id and project Name are empty");
                return false;
            }

            // Authentication uses the "password" kind with the supplied password, and the proxy
            // from the client proxy service is attached to the server settings.
            scanRequest = new SastProxyScanRequest(new SastServerSettings(arguments.SastServer, arguments.SastUserName,
                new SastServerAuthenticationDetails("password", arguments.SastPassword), scanPath,
                arguments.SastProjectId, arguments.SastProjectName, _clientProxyService.GetClientProxy(), null));

            return true;
        }
    }
}
