namespace ScaAppClient.ServiceClients.ReportExporter.Enums
{
    /// <summary>
    /// Represents the SCA report extension.
    /// </summary>
    public enum ReportExtension
    {
        /// <summary>
        /// Represents the report extension to json.
        /// </summary>
        Json,

        /// <summary>
        /// Represents the report extension to xml.
        /// </summary>
        Xml,

        /// <summary>
        /// Represents the report extension with csv.
        /// </summary>
        Csv,

        /// <summary>
        /// Represents the report extension with pdf.
        /// </summary>
        Pdf
    }
}
