/*
 * Reads the running tool's version and build time from the entry assembly, or from the executing
 * assembly when there is no entry assembly.
 */
using System.Reflection;

namespace ScaResolver.Versioning;

public class ScaResolverVersionInfoProvider : IScaResolverVersionInfoProvider
{
    public ScaResolverVersionInfo GetScaResolverVersion()
    {
        var resolverAssembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        
        var version = resolverAssembly.GetName()
            .Version?
            .ToString(3) ?? "1.0.0";
        
        // A missing BuildDateTimeAttribute is fatal rather than defaulted.
        var dateTimeAttribute = Attribute.GetCustomAttribute(resolverAssembly, typeof(BuildDateTimeAttribute)) as BuildDateTimeAttribute 
                                ?? throw new AttributeNotFoundException($"Could not find {nameof(BuildDateTimeAttribute)} attribute");

        return new ScaResolverVersionInfo(version, dateTimeAttribute.Built);
    }
}
