/*
 * Decides whether a Maven project declares a repository that looks private, meaning its URL is
 * invalid or cannot be reached. HasPrivateRepositories runs a Maven command that writes the
 * project's repository URLs as JSON to a temp file, reads them through GetRepositories, then
 * checks each URL in order and returns true at the first failing one. A failed command, an
 * unreadable or empty result, or all URLs passing gives false. The local repository folder and the
 * temp file are both released when the method ends, including on early returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.Extensions;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.Maven.CommandExecutor;
using Peldera.SourceResolver.Maven.CommandGenerator;
using Peldera.SourceResolver.Maven.PrivateRepositoryChecker.Dto;
using Newtonsoft.Json;


namespace Peldera.SourceResolver.Maven.PrivateRepositoryChecker
{
    internal sealed class PrivateRepositoryChecker : IPrivateRepositoryChecker
    {
        private readonly IMavenCommandExecutor _mavenCommandExecutor;
        private readonly IMavenCommandGenerator _commandGenerator;
        private readonly IUserContext _userContext;
        private readonly IRestClient _restClient;
        private readonly IFileSystem _fileSystem;
        private readonly IOperatingSystemProvider _operatingSystemProvider;
        private readonly IExtendedLogger _logger;

        public PrivateRepositoryChecker(IMavenCommandExecutor mavenCommandExecutor,
            IMavenCommandGenerator commandGenerator,
            IUserContextProvider userContextProvider,
            IRestClient restClient,
            IFileSystem fileSystem,
            IOperatingSystemProvider operatingSystemProvider,
            IExtendedLogger logger)
        {
            _mavenCommandExecutor = mavenCommandExecutor;
            _commandGenerator = commandGenerator;
            _userContext = userContextProvider.GetUserContext();
            _restClient = restClient;
            _fileSystem = fileSystem;
            _operatingSystemProvider = operatingSystemProvider;
            _logger = logger;
        }

        public async Task<bool> HasPrivateRepositories(string workingDirectory, string relativeFilePath)
        {
            // Disposed by the using declaration when the method exits; its Path is handed to the
            // command below.
            using var localRepositoryFolder = MavenResolution.GetLocalRepository(workingDirectory, _logger, _fileSystem, _operatingSystemProvider);

            var outputFilePath = _userContext.GetTempFilePath();
            var disposableOutputFilePath = new Disposable(() =>
            {
                if (File.Exists(outputFilePath))
                {
                    File.Delete(outputFilePath);
                }
            }, _logger);

            try
            {
                var resolveRepositoriesArgs = _commandGenerator.BuildResolveRepositoriesNativeApiArgs(relativeFilePath, localRepositoryFolder.Path, outputFilePath);

                var commandResult = await _mavenCommandExecutor.InvokeCliService(workingDirectory, resolveRepositoriesArgs);

                // A failed command is not treated as private, so the caller goes on with its
                // normal resolution.
                if (!commandResult.Success)
                {
                    _logger.Warning("Fail to retrieve repositories for: " + relativeFilePath + ". Continue with normal flow", null,
                        new { commandResult.Error, commandResult.Output, commandResult.ExitCode });

                    return false;
                }

                var repositories = await GetRepositories(outputFilePath);

                foreach (var repository in repositories)
                {
                    // The local URL check runs first and the network probe only for URLs that pass
                    // it, so malformed entries cost no request.
                    var isInvalid = repository.IsInvalidUrl(_logger);

                    if (!isInvalid)
                    {
                        isInvalid = await _restClient.IsUrlUnreachableWithTimeout(ValidateHttpResponse, _logger, repository);
                    }

                    if (isInvalid)
                    {
                        // Returning here skips the remaining URLs; the finally block still deletes
                        // the temp file.
                        return true;
                    }
                }
            }
            finally
            {
                disposableOutputFilePath.Dispose();
            }

            return false;
        }

        /// <summary>
        /// Reports any non-successful response as a failure to IsUrlUnreachableWithTimeout; the
        /// string argument is ignored.
        /// </summary>
        private static bool ValidateHttpResponse(RestSharp.IRestResponse response, string unused) => !response.IsSuccessful;

        private async Task<IEnumerable<string>> GetRepositories(string outputFilePath)
        {
            RepositoriesDto repositoriesResponse;
            try
            {
                var fileContent = await _fileSystem.ReadFileAsync(outputFilePath, _logger, default);
                _logger.Debug("Response data from maven resolver library: " + fileContent);
                repositoriesResponse = JsonConvert.DeserializeObject<RepositoriesDto>(fileContent);
            }
            catch (Exception e)
            {
                _logger.Warning($"Could not read the resolved repositories from {outputFilePath}: {e}", e);
                return Enumerable.Empty<string>();
            }

            // A JSON literal null gives a null DTO and an explicit null list gives null
            // Repositories; both become an empty sequence here, as do the read or parse errors
            // caught above.
            return repositoriesResponse?.Repositories ?? Enumerable.Empty<string>();
        }
    }
}
