/*
 * Reads the running program's version and build date from its assembly metadata, and throws when
 * the build date attribute is absent.
 */
using System;
using System.Reflection;

namespace ScaResolver.Versioning;

public class ScaResolverVersionInfoProvider : IScaResolverVersionInfoProvider
{
    public ScaResolverVersionInfo GetScaResolverVersion()
    {
        // The entry assembly can be null under some hosts, so the executing assembly is the
        // fallback.
        Assembly currentAssembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        // Keeps three components (major.minor.build); an assembly with no version reports 1.0.0.
        string version = currentAssembly.GetName().Version?.ToString(3) ?? "1.0.0";
        BuildDateTimeAttribute? buildDateAttribute =
            Attribute.GetCustomAttribute(currentAssembly, typeof(BuildDateTimeAttribute))
                as BuildDateTimeAttribute;

        if (buildDateAttribute == null)
        {
            throw new AttributeNotFoundException("Could not find BuildDateTimeAttribute attribute");
        }

        return new ScaResolverVersionInfo(version, buildDateAttribute.Built);
    }
}
