/*
 * Small string and value helpers used when reading configuration arguments.
 */
namespace ScaResolver.Utils;

public static class CommonExtensions
{
    public static IEnumerable<string> Trim(this IEnumerable<string> value)
        => value?.Select(x => x.Trim());

    /// <summary>
    /// Returns replacement when value is null or equals defaultValue; for example 0.Or(5) gives 5
    /// and 3.Or(5) gives 3.
    /// </summary>
    public static T Or<T>(this T value, T replacement, T defaultValue = default)
        => value == null
            ? replacement
            : Equals(value, defaultValue)
                ? replacement
                : value;

    public static string ThrowIfNull(this string argument, string argumentName)
    {
        return argument ??
               throw new ArgumentException($"\"{argumentName}\" is not configured (-h for help)");
    }
}
