using Peldera.SourceResolver.Infrastructure.ArtifactoryStorage;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Collections.Immutable;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.FileHashing;
using System.IO.Compression;
using SharpCompress.Archives;
using SharpCompress.Archives.Rar;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Archives.Tar;
using SharpCompress.Archives.Zip;
using ICSharpCode.SharpZipLib.Zip;
using SharpCompress.Compressors;
using SharpCompress.Readers;
using System.Reflection.Metadata;
using System.Security.Cryptography;

namespace Peldera.SourceResolver.Infrastructure.Utils
{
    /// <summary>
    /// Hides the system clock so time-dependent code can be driven by a fixed value in tests.
    /// </summary>
    public interface ICurrentTimeProvider
    {
        /// <summary>
        /// Returns UTC, so results never depend on the host's time zone.
        /// </summary>
        DateTime GetCurrentUtc();
    }
}
