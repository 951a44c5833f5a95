/*
 * For a settable execution environment and its Python version, supplies the pip executable, an
 * installation check command and default versions of the tree and Graphviz modules.
 */
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

namespace Peldera.SourceResolver.Pip.CommandExecution;

internal interface IPipExecutableService
{
    ExecutionEnvironment ExecutionEnvironment { get; set; }

    PythonVersion PythonVersion { get; }

    string GetExecutable();

    string GetInstallationVerificationCommand();

    string GetPipDepTreeDefaultVersion();

    string GetGraphvizDefaultVersion();
}
