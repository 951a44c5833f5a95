namespace Peldera.SourceResolver.Infrastructure.Extensions;

public static class HttpClientExtensions
{
    /// <summary>
    /// OpenOrCreate does not truncate, so an existing longer file keeps trailing bytes beyond the
    /// downloaded content.
    /// </summary>
    public static async Task DownloadFileTaskAsync(this HttpClient client, Uri uri, string fileName)
    {
        await using var s = await client.GetStreamAsync(uri);
        await using var fs = new FileStream(fileName, FileMode.OpenOrCreate);
        await s.CopyToAsync(fs);
    }
}
