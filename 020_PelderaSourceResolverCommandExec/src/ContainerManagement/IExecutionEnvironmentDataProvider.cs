/*
 * Gives the container image and CA certificate for an execution environment; an empty image makes
 * ContainerCommandExecutor run locally.
 */
namespace Peldera.SourceResolver.CommandExecution.Container.ContainerManagement;

public interface IExecutionEnvironmentDataProvider
{
    string GetPackageManagerImage(ExecutionEnvironments.ExecutionEnvironment executionEnvironment);

    Certificate GetCaCertificate(ExecutionEnvironments.ExecutionEnvironment executionEnvironment);
}
