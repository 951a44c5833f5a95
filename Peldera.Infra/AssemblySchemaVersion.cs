/*
 * Assembly-level attribute that pairs a schema name with an integer version; AllowMultiple lets
 * one assembly carry several such pairs.
 */
using System;

namespace Peldera.Infra
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class AssemblySchemaVersion : Attribute
    {
        public AssemblySchemaVersion(string schemaName, int version)
        {
            SchemaName = schemaName;
            Version = version;
        }

        public string SchemaName { get; }
        public int Version { get; }
    }
}
