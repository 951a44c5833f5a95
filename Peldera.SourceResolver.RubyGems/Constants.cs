namespace Peldera.SourceResolver.RubyGems
{
    public static class Constants
    {
        public const string ManifestFileName = "Gemfile";

        public const string LockFileName = "Gemfile.lock";

        //This env variable is used to prevent bundler from downloading packages.
        //Which needs to be avoided since peldera only needs to parse the lock file.
        public const string NoInstall = "BUNDLE_NO_INSTALL";

        //This env variable will make bundler to use global gem cache for restore.
        public const string GlobalCache = "BUNDLE_GLOBAL_GEM_CACHE";

        //This env variable will make bundler to use provided file as the manifest.
        public const string ManifestFileEnvVar = "BUNDLE_GEMFILE";
    }
}
