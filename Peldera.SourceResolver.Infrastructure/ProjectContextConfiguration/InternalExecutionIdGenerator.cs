namespace Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;

/// <summary>
/// Generates a short, human-readable, internal execution ID and is safer to be used for logging and file paths.
/// </summary>
public static class InternalExecutionIdGenerator
{
    private static readonly Random Random = Random.Shared;

    /// <summary>
    /// Generates a hierarchical unique ID in the format {RANDOM(4)}-{RANDOM(4)}-{RANDOM(2)}. <br/>
    /// This method generates an ID that is safe to use without any special characters, ensuring compatibility with file systems and logging frameworks.
    /// </summary>
    /// <returns>The alphanumeric ID string.</returns>
    public static string GenerateInternalExecutionId()
    {
        var level1 = GenerateUniqueSuffix(4);
        var level2 = GenerateUniqueSuffix(4);
        var level3 = GenerateUniqueSuffix(2);

        return $"{level1}-{level2}-{level3}";
    }

    private static string GenerateUniqueSuffix(int length = 4)
    {
        const string chars = "abcdefghijklmnopqrstuvwxyz0123456789";

        return new string(Enumerable.Range(0, length)
            .Select(_ => chars[Random.Next(chars.Length)])
            .ToArray());
    }
}
