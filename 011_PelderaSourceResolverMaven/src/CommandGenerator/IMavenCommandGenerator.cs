/*
 * Declares builders of Maven argument strings: one from a config file, one for native API runs.
 */
namespace Peldera.SourceResolver.Maven.CommandGenerator;

internal interface IMavenCommandGenerator
{
    string BuildArgs(string configFilePath, string additionalArguments);
    string BuildNativeApiArgs(string relativeFilePath, string localRepositoryFolder, string outputFilePath);
}
