/*
 * Names the modes the resolver runs in, including version output.
 */
namespace ScaResolver.Configuration
{
    public enum ExecutionMode
    {
        Online,
        Offline,
        Upload,
        Version
    }
}
