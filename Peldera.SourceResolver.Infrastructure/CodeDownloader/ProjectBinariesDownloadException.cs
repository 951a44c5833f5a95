/*
 * Scan exception raised when the binaries archive comes back empty; the downloader logs it and
 * carries on without it.
 */
using System;

namespace Peldera.SourceResolver.Infrastructure.CodeDownloader
{
    public sealed class ProjectBinariesDownloadException : ScanException
    {
        public ProjectBinariesDownloadException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
