using System;
using System.Collections.Generic;
using System.IO;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver.Infrastructure.Utils
{
    public sealed class DisposableFolders : IDisposable
    {
        private readonly Disposable _folderCleaner;

        private ICollection<string> Paths { get; }

        public DisposableFolders(
                ICollection<string> paths,
                IExtendedLogger logger)
        {
            Paths = paths;

            _folderCleaner = new Disposable(
                () =>
                {
                    foreach (var path in paths)
                    {
                        if (Directory.Exists(path))
                        {
                            new DirectoryInfo(path).Delete(recursive: true);
                        }
                    }
                },
                logger);
        }

        public void Dispose() { _folderCleaner.Dispose(); }

        public override string ToString() { return Paths.ToString(); }
    }
}
