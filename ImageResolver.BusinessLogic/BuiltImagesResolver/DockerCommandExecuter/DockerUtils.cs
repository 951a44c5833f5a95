/*
 * Holds the docker argument string for the version command.
 */
namespace ImageResolver.BusinessLogic.BuiltImagesResolver.DockerCommandExecuter;


public static class DockerUtils
{
    public static readonly string DockerVersionArg = "version";
}
