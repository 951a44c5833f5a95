/*
 * Deletes a set of folders together, at most once, when disposed.
 */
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
            // The collection is kept by reference, so paths added before Dispose are deleted too.
            Paths = paths;

            _folderCleaner = new Disposable(
                () =>
                {
                    var errors = new List<Exception>();
                    // Missing folders are skipped, and a failure on one path does not stop the
                    // rest. All failures are thrown together at the end, and Disposable catches
                    // and logs them as one warning.
                    foreach (var path in paths)
                    {
                        try
                        {
                            if (Directory.Exists(path))
                            {
                                new DirectoryInfo(path).Delete(recursive: true);
                            }
                        }
                        catch (Exception ex)
                        {
                            errors.Add(ex);
                        }
                    }
                    if (errors.Count > 0)
                    {
                        throw new AggregateException(errors);
                    }
                },
                logger);
        }

        public void Dispose() { _folderCleaner.Dispose(); }

        /// <summary>
        /// Lists the paths separated by a comma and a space.
        /// </summary>
        public override string ToString() { return string.Join(", ", Paths); }
    }
}
