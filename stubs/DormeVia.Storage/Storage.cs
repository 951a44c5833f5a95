// Stand-in for DormeVia.Storage, the maker's client of its object storage service (not served, and the
// service is out of reach here). IStorageClient is what the program calls; NullStorageClient is the plain
// stand-in the CLI registers; AddStorage keeps uploads in a local folder.
using DormeVia.Storage.Abstractions;
using DormeVia.Storage.Abstractions.Null;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace DormeVia.Storage.Abstractions
{
    public interface IStorageClient
    {
        Task UploadStreamAsync(Stream content, string path, bool isPublic = false, CancellationToken cancellationToken = default);
    }
}

namespace DormeVia.Storage.Abstractions.Null
{
    /// <summary>Accepts every upload and stores nothing.</summary>
    public sealed class NullStorageClient : IStorageClient
    {
        public Task UploadStreamAsync(Stream content, string path, bool isPublic = false, CancellationToken cancellationToken = default) =>
            Task.CompletedTask;
    }
}

namespace DormeVia.Storage.Registration
{
    public static class StorageServiceCollectionExtensions
    {
        public static IServiceCollection AddNullStorage(this IServiceCollection services) =>
            services.AddSingleton<IStorageClient, NullStorageClient>();

        /// <summary>Uploads go below the folder named by the STORAGEPATH setting (default: the temp folder).</summary>
        public static IServiceCollection AddStorage(this IServiceCollection services, IConfiguration configuration) =>
            services.AddSingleton<IStorageClient>(new LocalFolderStorageClient(
                configuration["STORAGEPATH"] ?? Path.Combine(Path.GetTempPath(), "storage")));

        private sealed class LocalFolderStorageClient(string root) : IStorageClient
        {
            public async Task UploadStreamAsync(Stream content, string path, bool isPublic = false, CancellationToken cancellationToken = default)
            {
                var target = Path.Combine(root, path.TrimStart('/'));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                await using var file = File.Create(target);
                await content.CopyToAsync(file, cancellationToken);
            }
        }
    }
}
