/*
 * Streams a GET response body from the URI into a file, creating or overwriting it. The
 * cancellation token applies to both the request and the copy.
 */
namespace Peldera.SourceResolver.Infrastructure.Extensions;

public static class HttpClientExtensions
{
    public static async Task DownloadFileTaskAsync(this HttpClient client, Uri uri, string fileName, CancellationToken cancellationToken)
    {
        await using Stream s = await client.GetStreamAsync(uri, cancellationToken);
        await using FileStream fs = new FileStream(fileName, FileMode.Create);
        await s.CopyToAsync(fs, cancellationToken);
    }
}
