namespace ScaAppClient
{
    /// <summary>
    /// Represents the different scan status
    /// </summary>
    public enum ScanStatusCode
    {
        /// <summary>
        /// Represents a failed scan status code.
        /// </summary>
        Failed = 0,

        /// <summary>
        /// Represents a done scan status code.
        /// </summary>
        Done = 1,

        /// <summary>
        /// Represents the started scan status code.
        /// </summary>
        Scanning = 2,
    }
}
