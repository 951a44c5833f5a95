/*
 * Resolves a setting that may name an environment variable.
 */
using Peldera.Infra;

namespace ScaResolver.Utils;

public static class EnvironmentVariableExtension
{
    public static string EnvironmentVariableOrValue(this string envVar)
    {
        // For example, "HOME" returns that variable's value when it is set, and otherwise the text
        // "HOME" itself. Null or empty input is returned unchanged.
        if (envVar.IsNullOrEmpty()) return envVar;

        return Environment.GetEnvironmentVariable(envVar) ?? envVar;
    }
}
