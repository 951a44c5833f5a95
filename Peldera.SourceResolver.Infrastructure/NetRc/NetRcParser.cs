/*
 * Reads a netrc-style credentials file into NetRcCredential entries. Lines are trimmed and blank
 * lines are dropped. Each line is then tried as a default entry, as a machine entry with inline
 * login and password, or as the start of a machine block. Later login and password lines fill the
 * pending block until it reports its fields set, and then it is stored. Finally, default entries
 * that differ from the last default are dropped.
 */
using System.IO.Abstractions;
using System.Text.RegularExpressions;

namespace Peldera.SourceResolver.Infrastructure.NetRc;

public sealed class NetRcParser : INetRcParser
{
    private const string MachinePattern = @"machine\s+(?<machine>[^\s]+)";
    /// <summary>
    /// Login and password values may be a double-quoted string, where backslash escapes are allowed
    /// and the quotes are not captured, or a single non-whitespace token.
    /// </summary>
    private const string LoginPattern = @"login\s+(?:\""(?<login>(\\.|[^""])*)\""|(?<login>[^\s]+))";
    private const string PasswordPattern = @"password\s+(?:\""(?<password>(\\.|[^""])*)\""|(?<password>[^\s]+))";

    private readonly IFileSystem _fileSystem;
    /// <summary>
    /// A default entry is recognised only when its login and password follow on the same line.
    /// </summary>
    private readonly Regex _defaultRegex = new($"default\\s+{LoginPattern}\\s+{PasswordPattern}", RegexOptions.Compiled);
    /// <summary>
    /// The inline group is anchored to the end of the line, so the password must close the line;
    /// otherwise only the machine name is taken.
    /// </summary>
    private readonly Regex _machineRegex = new($"{MachinePattern}(?<inline>\\s+{LoginPattern}\\s+{PasswordPattern}$)?", RegexOptions.Compiled);
    private readonly Regex _loginRegex = new(LoginPattern, RegexOptions.Compiled);
    private readonly Regex _passwordRegex = new(PasswordPattern, RegexOptions.Compiled);
    
    public NetRcParser(IFileSystem fileSystem)
    {
        _fileSystem = fileSystem;
    }
    
    public async Task<IEnumerable<NetRcCredential>> Parse(string filePath)
    {
        if (!_fileSystem.File.Exists(filePath))
        {
            throw new FileNotFoundException("File not found", filePath);
        }

        var credentials = new List<NetRcCredential>();
        var lines = (await _fileSystem
                .File
                .ReadAllLinesAsync(filePath))
            .Select(x => x.Trim())
            .Where(x => !string.IsNullOrWhiteSpace(x));

        // Holds the machine block being filled across lines; a new machine line replaces it,
        // dropping a block that was never completed.
        NetRcCredential? currentCredential = null;
        
        foreach (var line in lines)
        {
            // A bare machine line returns false, so its own remaining text is still searched:
            // machine h login u sets both the machine and the login from one line.
            if (ParseDefault(line, credentials) || ParseMachine(line, credentials, ref currentCredential))
                continue;

            // Login and password lines that come before any machine line are ignored, because
            // there is no pending credential to fill.
            ParseLogin(line, currentCredential);
            ParsePassword(line, currentCredential);
            if (currentCredential?.HasFieldsSet() ?? false)
            {
                credentials.Add(currentCredential);
                currentCredential = null;
            }
        }
        
        KeepOnlyLastDefault(credentials);

        return credentials;
    }

    private void ParsePassword(string line, NetRcCredential? currentCredential)
    {
        var passwordMatch = _passwordRegex.Match(line);
        if (passwordMatch.Success && currentCredential != null)
        {
            currentCredential.Password = passwordMatch.Groups["password"].Value;
        }
    }
    
    private void ParseLogin(string line, NetRcCredential? currentCredential)
    {
        var loginMatch = _loginRegex.Match(line);
        if (loginMatch.Success && currentCredential != null)
        {
            currentCredential.Login = loginMatch.Groups["login"].Value;
        }
    }

    private bool ParseMachine(string line, ICollection<NetRcCredential> credentials, ref NetRcCredential? currentCredential)
    {
        var machineMatch = _machineRegex.Match(line);

        if (!machineMatch.Success)
            return false;

        if (machineMatch.Success && machineMatch.Groups["inline"].Success)
        {
            var machine = machineMatch.Groups["machine"].Value;
            var login = machineMatch.Groups["login"].Value;
            var password = machineMatch.Groups["password"].Value;

            credentials.Add(new NetRcCredential(machine, login, password));
            return true;
        }
        
        var machineName = machineMatch.Groups["machine"].Value;
        currentCredential = new NetRcCredential(machineName);
        
        return false;
    }
    
    private bool ParseDefault(string line, ICollection<NetRcCredential> credentials)
    {
        var defaultMatch = _defaultRegex.Match(line);

        if (!defaultMatch.Success)
            return false;

        var login = defaultMatch.Groups["login"].Value;
        var password = defaultMatch.Groups["password"].Value;

        credentials.Add(new NetRcCredential(true, login, password));
        
        return true;
    }
    
    private static void KeepOnlyLastDefault(List<NetRcCredential> credentials)
    {
        // Default entries that compare unequal to the last default are removed, and machine
        // entries are left in place.
        var lastDefault = credentials.LastOrDefault(x => x.IsDefault);
        if (lastDefault != null)
        {
            credentials.RemoveAll(x => x.IsDefault && x != lastDefault);
        }
    }
}
