namespace Peldera.SourceResolver.Infrastructure.Extensions;

public static class HttpClientExtensions
{
    /// <summary>
    /// Create truncates an existing file, so no trailing bytes remain beyond the
    /// downloaded content.
    /// </summary>
    public static async Task DownloadFileTaskAsync(this HttpClient client, Uri uri, string fileName)
    {
        await using var s = await client.GetStreamAsync(uri);
        await using var fs = new FileStream(fileName, FileMode.Create);
        await s.CopyToAsync(fs);
    }
}
