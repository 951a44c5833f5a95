/*
 * Holds per-project settings with every value nullable, so an unset option stays distinct from
 * false or an empty string.
 */
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;

namespace ScaAppClient.ServiceClients.Settings.DTO;

public class ProjectSettingsDto
{
    public bool? EnableExploitablePath { get; set; }
    
    public string? PythonVersion { get; set; }

    public ProjectSettingsDto() { }

    /// <summary>
    /// Newtonsoft uses this constructor when deserializing, matching JSON properties to its
    /// parameter names.
    /// </summary>
    [JsonConstructor]
    [SuppressMessage("Maintainability", "S107:Methods should not have too many parameters", Justification = "Reviewed")]
    public ProjectSettingsDto(bool? enableExploitablePath, string? pythonVersion)
    {
        EnableExploitablePath = enableExploitablePath;
        PythonVersion = pythonVersion;
    }
}
