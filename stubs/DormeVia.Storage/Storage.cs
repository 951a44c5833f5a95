// Stand-in for DormeVia.Storage, the maker's client of its object storage service (not served, and the
// service is out of reach here). Only what this build names: IStorageClient, which the registrars register,
// NullStorageClient, and the two registration calls. Nothing in this build uploads, so the client has no members.
using DormeVia.Storage.Abstractions;
using DormeVia.Storage.Abstractions.Null;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace DormeVia.Storage.Abstractions
{
    public interface IStorageClient
    {
    }
}

namespace DormeVia.Storage.Abstractions.Null
{
    /// <summary>Stores nothing.</summary>
    public sealed class NullStorageClient : IStorageClient
    {
    }
}

namespace DormeVia.Storage.Registration
{
    public static class StorageServiceCollectionExtensions
    {
        public static IServiceCollection AddNullStorage(this IServiceCollection services) =>
            services.AddSingleton<IStorageClient, NullStorageClient>();

        /// <summary>The storage service cannot be reached from here, so this registers the null client as well.</summary>
        public static IServiceCollection AddStorage(this IServiceCollection services, IConfiguration configuration) =>
            services.AddNullStorage();
    }
}
