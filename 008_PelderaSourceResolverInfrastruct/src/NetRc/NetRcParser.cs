/*
 * Reads a netrc-style file line by line into a list of credentials. Each trimmed, non-blank line
 * is tried first as a complete default entry and then as a machine entry. A machine line that ends
 * with a login and password yields a credential at once. A bare machine line opens a pending
 * credential that later login and password lines fill in until all three fields are set. After the
 * loop only the last default entry is kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Peldera.SourceResolver.Infrastructure.FileSystem;

namespace Peldera.SourceResolver.Infrastructure.NetRc
{
    [PublicAPI]
    public sealed class NetRcParser : INetRcParser
    {
        private const string MachinePattern = @"machine\s+(?<machine>[^\s]+)";

        /// <summary>
        /// A value is either a double-quoted string or a run of non-whitespace characters. A quoted
        /// value may contain backslash escapes, which stay verbatim in the capture while the quotes
        /// are dropped.
        /// </summary>
        private const string LoginPattern = @"login\s+(?:\""(?<login>(\\.|[^""])*)\""|(?<login>[^\s]+))";

        private const string PasswordPattern = @"password\s+(?:\""(?<password>(\\.|[^""])*)\""|(?<password>[^\s]+))";

        /// <summary>
        /// A default entry is recognised only when its login and password are on the same line as
        /// the keyword.
        /// </summary>
        private readonly Regex _defaultRegex = new Regex(
            @$"default\s+{LoginPattern}\s+{PasswordPattern}",
            RegexOptions.Compiled);

        private readonly IFileSystem _fileSystem;

        private readonly Regex _loginRegex = new Regex(LoginPattern, RegexOptions.Compiled);

        /// <summary>
        /// The inline group is anchored to the end of the line, so "machine host1 login user1
        /// password p1" becomes one credential, while "machine host1" alone leaves the group
        /// unmatched.
        /// </summary>
        private readonly Regex _machineRegex = new Regex(
            @$"{MachinePattern}(?<inline>\s+{LoginPattern}\s+{PasswordPattern}$)?",
            RegexOptions.Compiled);

        private readonly Regex _passwordRegex = new Regex(PasswordPattern, RegexOptions.Compiled);

        public NetRcParser(IFileSystem fileSystem)
        {
            _fileSystem = fileSystem;
        }

        public async Task<IEnumerable<NetRcCredential>> Parse(string filePath)
        {
            if (!_fileSystem.FileExists(filePath))
            {
                throw new FileNotFoundException("File not found", filePath);
            }

            var credentials = new List<NetRcCredential>();
            var lines = (await _fileSystem.ReadAllLinesAsync(filePath))
                        .Select(x => x.Trim())
                        .Where(x => !string.IsNullOrWhiteSpace(x));

            NetRcCredential currentCredential = null;

            foreach (var line in lines)
            {
                // A bare machine line returns false on purpose, so the same line is also checked
                // for a login and password below. For example, "machine host1 login user1"
                // followed by a "password p1" line completes the credential on the second line.
                if (ParseDefault(line, credentials) || ParseMachine(line, credentials, ref currentCredential))
                {
                    continue;
                }

                // Login and password lines seen before any machine line, or after the pending
                // entry was completed, are ignored because currentCredential is null.
                ParseLogin(line, currentCredential);
                ParsePassword(line, currentCredential);

                if (currentCredential != null && currentCredential.HasFieldsSet())
                {
                    credentials.Add(currentCredential);
                    currentCredential = null;
                }
            }

            // Only the last default key present in the object should be kept
            KeepOnlyLastDefault(credentials);

            return credentials;
        }

        private void ParsePassword(string line, NetRcCredential currentCredential)
        {
            var passwordMatch = _passwordRegex.Match(line);

            if (passwordMatch.Success && currentCredential != null)
            {
                currentCredential.Password = passwordMatch.Groups["password"].Value;
            }
        }

        private void ParseLogin(string line, NetRcCredential currentCredential)
        {
            var loginMatch = _loginRegex.Match(line);

            if (loginMatch.Success && currentCredential != null)
            {
                currentCredential.Login = loginMatch.Groups["login"].Value;
            }
        }

        private bool ParseMachine(string line, ICollection<NetRcCredential> credentials,
            ref NetRcCredential currentCredential)
        {
            var matchResult = _machineRegex.Match(line);

            if (!matchResult.Success)
            {
                return false;
            }

            if (matchResult.Success && matchResult.Groups["inline"].Success)
            {
                var machine = matchResult.Groups["machine"].Value;
                var inlineLogin = matchResult.Groups["login"].Value;
                var inlinePassword = matchResult.Groups["password"].Value;
                credentials.Add(new NetRcCredential(machine, inlineLogin, inlinePassword));
                return true;
            }

            var tempMachine = matchResult.Groups["machine"].Value;
            // Starting a new machine drops any earlier pending entry that never got all three
            // fields.
            currentCredential = new NetRcCredential(tempMachine);

            return false;
        }

        private bool ParseDefault(string line, ICollection<NetRcCredential> credentials)
        {
            var matchResult = _defaultRegex.Match(line);

            if (!matchResult.Success)
            {
                return false;
            }

            var login = matchResult.Groups["login"].Value;
            var password = matchResult.Groups["password"].Value;
            credentials.Add(new NetRcCredential(true, login, password));

            return true;
        }

        private static void KeepOnlyLastDefault(List<NetRcCredential> credentials)
        {
            // Get the last default key present in the collection
            var lastDefault = credentials.LastOrDefault(x => x.IsDefault);

            if (lastDefault == null)
            {
                // No default key found
                return;
            }

            // Records compare by value, so an earlier default with the same login and password as
            // the last one is not removed.
            credentials.RemoveAll(x => x.IsDefault && x != lastDefault);
        }
    }
}
