/*
 * Assembly-level attribute that stores a build timestamp, parsed from text with the current
 * culture's date rules.
 */
using System;

namespace ScaResolver.Versioning;

[AttributeUsage(AttributeTargets.Assembly)]
public class BuildDateTimeAttribute : Attribute
{
    public BuildDateTimeAttribute(string date)
    {
        Built = DateTime.Parse(date);
    }

    public DateTime Built { get; }
}
