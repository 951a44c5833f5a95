namespace ScaAppClient.ServiceClients.ReportExporter.Enums
{
    /// <summary>
    /// Represents the SCA report type.
    /// </summary>
    public enum ReportType
    {
        /// <summary>
        /// Represents a none report type.
        /// </summary>
        None,

        /// <summary>
        /// Represents a risk report
        /// </summary>
        Risk,

        /// <summary>
        /// Represents a CycloneDx Sbom
        /// </summary>
        CycloneDx
    }
}
