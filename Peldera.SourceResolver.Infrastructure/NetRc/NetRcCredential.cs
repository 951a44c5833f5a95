/*
 * Holds one machine's login and password as a record, built as a full entry, a machine-only entry
 * with empty login and password, or a default entry with an empty machine name.
 */
namespace Peldera.SourceResolver.Infrastructure.NetRc;

public sealed record NetRcCredential
{
    public NetRcCredential(string Machine, string Login, string Password)
    {
        this.Machine = Machine;
        this.Login = Login;
        this.Password = Password;
    }

    public NetRcCredential(string machine) : this(machine, string.Empty, string.Empty)
    {
        Machine = machine;
    }

    public NetRcCredential(bool isDefault, string login, string password) : this(string.Empty, login, password)
    {
        IsDefault = isDefault;
    }

    public string Machine { get; init; }

    public bool IsDefault { get; }

    public string Login { get; set; }

    public string Password { get; set; }

    /// <summary>
    /// True only when machine, login and password all hold non-whitespace text, so a default entry
    /// with no machine always returns false.
    /// </summary>
    public bool HasFieldsSet()
    {
        return !string.IsNullOrWhiteSpace(Machine) && !string.IsNullOrWhiteSpace(Login) &&
               !string.IsNullOrWhiteSpace(Password);
    }

    public void Deconstruct(out string machine, out string login, out string password)
    {
        machine = Machine;
        login = Login;
        password = Password;
    }
}
