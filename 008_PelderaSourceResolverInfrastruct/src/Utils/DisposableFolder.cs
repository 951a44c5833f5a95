/*
 * Wraps a folder path whose folder is removed, with its contents, on disposal. Create makes the
 * folder and, when both a user context and a permissions manager were supplied, gives that user
 * exclusive permissions on it. Deletion runs through a Disposable, so it happens at most once, and
 * a failure there is logged as a warning rather than thrown.
 */
using System;
using System.IO;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.PermissionsManagement;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;

namespace Peldera.SourceResolver.Infrastructure.Utils
{
    public sealed class DisposableFolder : IDisposable
    {
        private readonly Disposable _folderCleaner;
        
        private readonly IExtendedLogger _logger;

        private readonly IOperatingSystemProvider _operatingSystemProvider;

        private readonly IUserContext _userContext;

        private readonly IPermissionsManager _permissionsManager;
        
        public DisposableFolder(
                string path,
                IExtendedLogger logger,
                IOperatingSystemProvider operatingSystemProvider)
        {
            Path = path;

            _logger = logger;

            _operatingSystemProvider = operatingSystemProvider;

            _folderCleaner = new Disposable(DisposeFolder, logger);

            _userContext = null;

            _permissionsManager = null;
        }

        public DisposableFolder(
                string path,
                IExtendedLogger logger,
                IOperatingSystemProvider operatingSystemProvider,
                IUserContext userContext,
                IPermissionsManager permissionsManager)
        {
            Path = path;

            _logger = logger;

            _operatingSystemProvider = operatingSystemProvider;

            _folderCleaner = new Disposable(DisposeFolder, logger);

            _userContext = userContext;

            _permissionsManager = permissionsManager;
        }
        
        /// <summary>
        /// Returns this so that a caller can construct and create the folder in one expression.
        /// </summary>
        public DisposableFolder Create() {
            Directory.CreateDirectory(Path);

            if (_userContext != null && _permissionsManager != null) {
                _permissionsManager.AssignExclusivePermissions(Path, _userContext);
            }

            return this;
        }

        public string Path { get; }

        public void Dispose()
        {
            // If the folder is missing, the one-shot cleaner is not used up, so a later Dispose
            // can still delete a folder created afterwards.
            if (Directory.Exists(Path))
            {
                _folderCleaner.Dispose();
            }
        }

        private void DisposeFolder()
        {
            var folderInfo = new DirectoryInfo(Path);

            try { folderInfo.Delete(recursive: true); }
            catch (Exception e)
            {
                // On Windows a read-only file can block deletion, so file attributes are reset to
                // Normal and the delete is retried. An error from the retry reaches Disposable,
                // which logs it.
                if (Directory.Exists(Path) && _operatingSystemProvider.IsWindows())
                {
                    ChangeFileAttributes(folderInfo);

                    folderInfo.Delete(recursive: true);
                }
                else
                {
                    _logger.Warning($"Failed to delete {Path}", e);
                }
            }
        }

        /// <summary>
        /// Resets the attributes of files only, not folders, and recurses into subfolders. Each
        /// level catches its own errors, so one failing subfolder does not stop its siblings. The
        /// log message always names the root path.
        /// </summary>
        private void ChangeFileAttributes(DirectoryInfo dirInfo)
        {
            try
            {
                var files = dirInfo.GetFiles();

                var subFolders = dirInfo.GetDirectories();

                foreach (var file in files)
                {
                    file.Attributes = FileAttributes.Normal;
                }

                foreach (var subFolder in subFolders)
                {
                    ChangeFileAttributes(subFolder);
                }
            }
            catch (Exception e)
            {
                _logger.Warning($"Failed to change file attributes in {Path}", e);
            }
        }

        public override string ToString() { return Path; }
    }
}
