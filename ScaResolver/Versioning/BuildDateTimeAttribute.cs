/*
 * Assembly attribute holding the build time, parsed from its string argument.
 */
namespace ScaResolver.Versioning;

[AttributeUsage(AttributeTargets.Assembly)]
public class BuildDateTimeAttribute(string date) : Attribute
{
    public DateTime Built { get; } = DateTime.Parse(date);
}
