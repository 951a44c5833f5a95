/*
 * Container settings loaded from environment variables by the registrar; every setting allows a
 * default when unset. IsKubernetes chooses the kubectl or docker paths in the registrar and
 * ContainerInitializer.
 */
using Peldera.Infra;

namespace Peldera.SourceResolver.CommandExecution.Container;

public interface IContainerConfig
{
    [ConfigurationOptions(AllowDefault = true, DefaultValue = false)]
    bool IsKubernetes { get; set; }

    /// <summary>
    /// Passed to each environment's default image lookup when no image override is set.
    /// </summary>
    [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
    string SourceResolverEcr { get; }

    [ConfigurationOptions(AllowDefault = true, DefaultValue = null)]
    string DockerGroupId { get; set; }

    [ConfigurationOptions(AllowDefault = true, DefaultValue = false)]
    bool CertManagerEnabled { get; set; }

    [ConfigurationOptions(AllowDefault = true, DefaultValue = "trust-bundle")]
    string CertManagerConfigMapName { get; set; }

    [ConfigurationOptions(AllowDefault = true, DefaultValue = "ca-certificates.crt")]
    string CertManagerOpenSslKeyName { get; set; }

    /// <summary>
    /// This name and the mount path below form the certificate given to the npm and NuGet
    /// environments.
    /// </summary>
    [ConfigurationOptions(AllowDefault = true, DefaultValue = "ca-certificates.crt")]
    string CertManagerOpenSslCertName { get; set; }

    [ConfigurationOptions(AllowDefault = true, DefaultValue = "/etc/ssl/certs")]
    string CertManagerOpensslMountPath { get; set; }

    [ConfigurationOptions(AllowDefault = true, DefaultValue = "bundle.jks")]
    string CertManagerJavaKeyName { get; set; }

    /// <summary>
    /// This name and the Java mount path below form the certificate given to Maven.
    /// </summary>
    [ConfigurationOptions(AllowDefault = true, DefaultValue = "cacerts")]
    string CertManagerJavaCertName { get; set; }

    [ConfigurationOptions(AllowDefault = true, DefaultValue = "/etc/ssl/certs/java")]
    string CertManagerJavaMountPath { get; set; }
}
