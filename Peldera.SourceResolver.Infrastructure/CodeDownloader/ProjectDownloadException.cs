/*
 * Scan exception that wraps any failure to fetch, store or extract project code.
 */
using System;

namespace Peldera.SourceResolver.Infrastructure.CodeDownloader;

public sealed class ProjectDownloadException : ScanException
{

    public ProjectDownloadException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
