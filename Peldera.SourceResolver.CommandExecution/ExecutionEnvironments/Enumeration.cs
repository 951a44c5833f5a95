namespace Peldera.SourceResolver.Infrastructure;

/// <summary>
/// Non-generic base of the execution environments: an environment name, a key and a value.
/// </summary>
public abstract class Enumeration
{
    protected Enumeration(string env, string key, string value)
    {
        Env = env;
        Key = key;
        Value = value;
    }

    public string Env { get; }

    public string Key { get; }

    public string Value { get; }
}
