/*
 * Configuration option attribute that also records a worker Type and inherits the AllowDefault
 * flag, which is false unless set.
 */
using System;

namespace Peldera.Infra
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class WorkerConfigurationOptionAttribute : ConfigurationOptionsAttribute
    {
        public Type WorkerType { get; set; }
    }
}
