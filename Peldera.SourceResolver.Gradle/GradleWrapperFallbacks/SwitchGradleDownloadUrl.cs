/*
 * Rewrites the distributionUrl line of the Gradle wrapper properties so that the wrapper downloads
 * from services.gradle.org, either keeping the current archive name or pinning a given version.
 */
using Peldera.SourceResolver.Gradle.Models;

namespace Peldera.SourceResolver.Gradle.GradleWrapperFallbacks
{
    public sealed class SwitchGradleDownloadUrl : IFallback
    {
        private readonly GradleWrapperUtil _util;
        private readonly string _projectRoot;
        private readonly string _gradleVersion;

        public SwitchGradleDownloadUrl(GradleWrapperUtil util, string projectRoot, string gradleVersion = null)
        {
            _util = util;
            _projectRoot = projectRoot;
            _gradleVersion = gradleVersion;
        }

        public void Apply()
        {
            var (entry, index) = _util.GetDistributionUrlEntry(_projectRoot);

            // With no version the last path segment is kept, so ".../gradle-7.4-all.zip" stays
            // gradle-7.4-all.zip; with version "8.5" the name becomes gradle-8.5-bin.zip.
            var distribution = string.IsNullOrEmpty(_gradleVersion)
                ? entry.Split("/")[^1]
                : $"gradle-{_gradleVersion}-bin.zip";

            // The colon after https is escaped as "\:", as the properties format expects.
            var newEntry = $@"distributionUrl=https\://services.gradle.org/distributions/" + distribution;

            _util.ReplaceLine(_projectRoot, newEntry, index);
        }
    }
}
