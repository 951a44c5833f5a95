/*
 * Holds one netrc entry: a machine with its login and password, or a default entry whose machine
 * is empty and whose IsDefault is true. Login and Password stay settable so a parser can fill them
 * in after the machine line.
 */
using JetBrains.Annotations;

namespace Peldera.SourceResolver.Infrastructure.NetRc
{
    [PublicAPI]
    public sealed record NetRcCredential(string Machine, string Login, string Password)
    {
        public NetRcCredential(bool isDefault, string login, string password) : this(string.Empty, login, password) => IsDefault = isDefault;

        public NetRcCredential(string machine) : this(machine, string.Empty, string.Empty) => Machine = machine;

        public string Machine { get; init; } = Machine;

        public bool IsDefault { get; }

        public string Login { get; set; } = Login;

        public string Password { get; set; } = Password;

        public bool HasFieldsSet()
        {
            // Default entries have an empty machine, so they never satisfy this check.
            return !string.IsNullOrWhiteSpace(Machine) && !string.IsNullOrWhiteSpace(Login) &&
                   !string.IsNullOrWhiteSpace(Password);
        }
    }
}
