/*
 * Fetches registry configurations over gRPC, either all configurations for a project ID or a
 * single configuration by its ID.
 */
using Infrastructure.GrpcClient.Contracts.Common;

namespace Peldera.SourceResolver.PackageManagersDomain;

public interface IRegistriesConfiguration
{
    Task<RegistriesConfiguration.ListOfConfigurationModels> GetConfigurationsForProject_Grpc(
        string projectId);
    Task<RegistriesConfiguration.ConfigurationModel> GetConfiguration_Grpc(
        string configurationId);
}
