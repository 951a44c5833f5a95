/*
 * Shallow-clones a remote Git repository into a unique folder under the system temp path and
 * removes that folder on disposal. The clone starts in the constructor and runs as a task. Dispose
 * waits for that task, ignoring any failure, and then deletes whatever folder was created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;

namespace Peldera.SourceResolver.Carthage.PackageDownloader.PackageServices
{
    public sealed class GitTemporaryRepository : IDisposable
    {
        private string RemoteUrl { get; }
        private Task<string> LocalTemporaryFolder { get; }
        /// <summary>
        /// Filled with the quote-stripped URL and the target path; the "--" stops git from reading
        /// the URL as an option.
        /// </summary>
        private const string GitCloneArgs = "git clone --depth=1 -- \"{0}\" \"{1}\"  ";
        private readonly ICommandExecutor _commandExecutor;
        private string _temporaryRepositoryPath;

        public GitTemporaryRepository(ICommandExecutor commandExecutor, string remoteUrl)
        {
            RemoteUrl = remoteUrl;
            _commandExecutor = commandExecutor;
            // The async method runs synchronously up to its first await, so
            // _temporaryRepositoryPath is already set when the constructor returns.
            LocalTemporaryFolder = GetLocalTemporaryRepository();
        }

        private async Task<string> GetLocalTemporaryRepository()
        {
            var guid = Guid.NewGuid().ToString();

            var tempPath = System.IO.Path.GetTempPath();
            var temporaryRepositoryPath = System.IO.Path.Combine(tempPath, guid + ".git");
            // Stored before cloning so that Dispose can remove a partial clone even if the command
            // fails.
            _temporaryRepositoryPath = temporaryRepositoryPath;

            var command = string.Format(GitCloneArgs, RemoteUrl?.Replace("\"", string.Empty), temporaryRepositoryPath);

            if (System.IO.Directory.Exists(temporaryRepositoryPath))
            {
                DeleteRecursivelyRepository(temporaryRepositoryPath);
            }

            // The child process gets the machine Path followed by the process Path, joined with a
            // semicolon.
            string envPath =
                Environment.GetEnvironmentVariable("Path", EnvironmentVariableTarget.Machine) + ";" + 
                Environment.GetEnvironmentVariable("Path", EnvironmentVariableTarget.Process);

            var result =
                await _commandExecutor.ExecuteCommand(new CommandRequest(tempPath,
                    command, new Dictionary<string, string>()
                    {
                        {"Path", envPath}
                    }, ExecutionEnvironment.Default));

            if (result.ExitCode != 0)
            {
                // Thrown inside the task, this reaches Dispose as an AggregateException on Wait,
                // which it swallows.
                throw new Exception("Error: Failed to execute command '" + command + "' with following error:" + result.Error);
            }

            return temporaryRepositoryPath;
        }

        private static void DeleteRecursivelyRepository(string temporaryPath)
        {
            var dirInfoBase = new DirectoryInfo(temporaryPath);
            DeleteRecursivelyRepository(dirInfoBase);
        }

        private static bool TryDeleteDir(DirectoryInfo dir)
        {
            try
            {
                dir.Delete(true);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes subdirectories depth-first, then deletes the directory itself only if all its
        /// children were removed; a missing directory counts as success.
        /// </summary>
        private static bool DeleteRecursivelyRepository(DirectoryInfo baseDir)
        {
            if (!baseDir.Exists)
                return true;

            return baseDir.EnumerateDirectories()
                       .Select(DeleteRecursivelyRepository)
                       .Aggregate(true, (a, b) => a & b)
                   && TryDeleteDir(baseDir);
        }

        public void Dispose()
        {
            try
            {
                // Blocks until the clone finishes, so deletion does not run while git is still
                // writing.
                LocalTemporaryFolder.Wait();
            }
            catch (AggregateException)
            {
            }

            if (_temporaryRepositoryPath != null)
            {
                DeleteRecursivelyRepository(_temporaryRepositoryPath);
            }
        }
    }
}
