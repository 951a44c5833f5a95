/*
 * Contract for getting the program's version and build date.
 */
namespace ScaResolver.Versioning;

public interface IScaResolverVersionInfoProvider
{
    ScaResolverVersionInfo GetScaResolverVersion();
}
