namespace ScaAppClient.ServiceClients.ReportExporter.Enums
{
    /// <summary>
    /// Represents the SCA report content.
    /// </summary>
    public enum ReportContent
    {
        /// <summary>
        /// Represents the report containing all report content.
        /// </summary>
        All,

        /// <summary>
        /// Represents the report containing the package report content.
        /// </summary>
        Packages,

        /// <summary>
        /// Represents the report containing the vulnerabilities report content.
        /// </summary>
        Vulnerabilities,

        /// <summary>
        /// Represents the report containing licenses report content.
        /// </summary>
        Licenses
    }
}
