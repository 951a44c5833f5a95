namespace ScaAppClient
{
    /// <summary>
    /// Represents a scan origin.
    /// </summary>
    public enum ScanOrigin
    {
        /// <summary>
        /// Represents a zip scan origin.
        /// </summary>
        Zip,

        /// <summary>
        /// Represents a github scan origin.
        /// </summary>
        Github,

        /// <summary>
        /// Represents a Cli scan origin.
        /// </summary>
        Cli
    }
}
