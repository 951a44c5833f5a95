/*
 * Provides fixed key names for SAST settings through ISastEnvironmentVariableNames. Every name is
 * an expression-bodied constant, so the set cannot change at run time.
 */
using Peldera.SastCorrelationInfra;

namespace ScaResolver.Configuration
{
    public sealed class SastEnvironmentVariableNames : ISastEnvironmentVariableNames
    {
        public string SastServerUrlKeyName => "surl";
        public string SastServerUserKeyName => "susr";
        public string SastProjectIdKeyName => "sproject";
        public string SastProjectNameKeyName => string.Empty;
        public string SastCredentialsTypeKeyName => "scredstype";
        public string SastCredentialsValueKeyName => "scredsval";
    }
}
