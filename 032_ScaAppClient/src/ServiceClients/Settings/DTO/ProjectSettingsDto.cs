/*
 * Per-project settings with a nullable flag and a Python version string. JsonConstructor makes
 * Json.NET fill them through the two-argument constructor, and the parameterless constructor
 * provides the empty default.
 */
using Newtonsoft.Json;

namespace ScaAppClient.ServiceClients.Settings.DTO
{
    public class ProjectSettingsDto
    {
        public bool? EnableExploitablePath { get; set; }
        public string PythonVersion { get; set; }

        public ProjectSettingsDto() { }

        [JsonConstructor]
        public ProjectSettingsDto(bool? enableExploitablePath, string pythonVersion)
        {
            EnableExploitablePath = enableExploitablePath;
            PythonVersion = pythonVersion;
        }
    }
}
