/*
 * Checks that RegisterConfiguration turns an interface into a configuration object. Values come
 * from environment variables, a ConfigurationOptions default is used where a variable is absent,
 * and registration throws when a required value has none. The interfaces below exist only to be
 * read this way. The first test sets process variables and then resolves the object through an
 * Autofac container.
 */
using Autofac;
using Peldera.Infra;
using Xunit;

namespace ScaResolver.Tests.Foundation
{
    public enum FoundationTestMode
    {
        Off,
        Local,
        Remote
    }

    public interface IFoundationTestConfiguration
    {
        string FoundationTestServerUrl { get; }

        FoundationTestMode FoundationTestMode { get; }

        /// <summary>
        /// No variable is set for this property, so the first test expects the DefaultValue of 7.
        /// </summary>
        [ConfigurationOptions(AllowDefault = true, DefaultValue = 7)]
        int FoundationTestRetryCount { get; }

        [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
        string FoundationTestOptionalName { get; }

        IFoundationTestSection FoundationTestSection { get; }
    }

    public interface IFoundationTestSection
    {
        TimeSpan Timeout { get; }
    }

    public interface IFoundationTestRequiredConfiguration
    {
        /// <summary>
        /// DefaultValue is given without AllowDefault, and the second test expects this property
        /// still to count as required.
        /// </summary>
        [ConfigurationOptions(DefaultValue = "")]
        string FoundationTestMissingToken { get; }
    }

    public class ConfigurationTests
    {
        [Fact]
        public void RegisterConfigurationReadsEnvironmentVariablesAndDefaults()
        {
            // The all-capitals name here and the exact-case name on the next line are both
            // expected to match, so the lookup accepts either spelling.
            Environment.SetEnvironmentVariable("FOUNDATIONTESTSERVERURL", "http://127.0.0.1:8080");
            Environment.SetEnvironmentVariable("FoundationTestMode", "Remote");
            // A nested section is read from the section property name, an underscore and the
            // member name, and "00:00:30" parses as a TimeSpan of 30 seconds.
            Environment.SetEnvironmentVariable("FOUNDATIONTESTSECTION_TIMEOUT", "00:00:30");
            var builder = new ContainerBuilder();

            builder.RegisterConfiguration<IFoundationTestConfiguration>();

            var configuration = builder.Build().Resolve<IFoundationTestConfiguration>();
            Assert.Equal("http://127.0.0.1:8080", configuration.FoundationTestServerUrl);
            Assert.Equal(FoundationTestMode.Remote, configuration.FoundationTestMode);
            Assert.Equal(7, configuration.FoundationTestRetryCount);
            Assert.Equal("", configuration.FoundationTestOptionalName);
            Assert.Equal(TimeSpan.FromSeconds(30), configuration.FoundationTestSection.Timeout);
        }

        [Fact]
        public void RegisterConfigurationThrowsForMissingRequiredValue()
        {
            // The exception comes from RegisterConfiguration itself, before any container is
            // built.
            var exception = Assert.Throws<Exception>(() => new ContainerBuilder().RegisterConfiguration<IFoundationTestRequiredConfiguration>());

            Assert.Contains("FoundationTestMissingToken", exception.Message);
        }
    }
}
