/*
 * Small types the files of this folder use without holding them, written for this build with
 * only the members those files name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Peldera.Infra
{
    public enum HashType
    {
        /// <summary>
        /// Sha1 is the first member, so it is the default value of an unset HashType.
        /// </summary>
        Sha1,
        Sha256,
        Sha384,
        Sha512,
        Md5
    }

    public enum ActionStatus
    {
        /// <summary>
        /// Started is the first member, so it is the default value of an unset ActionStatus.
        /// </summary>
        Started,
        Succeeded,
        Failed
    }

    public interface IPerformanceTrackingContext
    {
        DateTime StartTime { get; }
        Guid CorrelationId { get; }
        string ActionId { get; }
        ActionStatus Status { get; }
        int ElapsedMilliseconds { get; }
        object Metadata { get; }
    }

    public interface IRecurrentWorker
    {
        TimeSpan WorkInterval { get; }
        Task WorkAsync();
    }

    /// <summary>
    /// Reads return Maybe, so callers check HasValue, or use Case or ValueOrDefault, before using
    /// the content.
    /// </summary>
    public interface IArchiveReader : IDisposable
    {
        IReadOnlyCollection<string> GetFilePaths();
        IReadOnlyCollection<string> GetFilePathsByPattern(string regexPattern);
        Task<Maybe<string>> ReadFileAsStringAsync(string fullFilename);
        Maybe<Stream> ReadFileAsStream(string fullFilename);
    }

    /// <summary>
    /// Disposable, so the holder disposes it once done with Stream.
    /// </summary>
    public interface IRemoteFile : IDisposable
    {
        Stream Stream { get; }
        string RelativeFilePath { get; }
    }
}
