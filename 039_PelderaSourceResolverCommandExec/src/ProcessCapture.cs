namespace Peldera.SourceResolver.CommandExecution
{
    /// <remarks>
    /// https://stackoverflow.com/questions/225912/should-i-use-new-with-structs    
    /// </remarks>
    public readonly struct ProcessCapture
    {
        public bool CaptureError { get; }
        public bool CaptureOutput { get; }

        /// <summary>
        /// Process Controlled Capture
        /// </summary>
        /// <param name="captureError">Capture Error Stream (Standard Error)</param>
        /// <param name="captureOutput">Capture Output Stream (Standard Output)</param>
        /// <remarks>
        /// Error corresponds to Standard Error (StandardError)
        /// Output corresponds to Standard Output (StandardOutput)
        /// </remarks>
        public ProcessCapture(bool captureError, bool captureOutput)
        {
            CaptureError = captureError;
            CaptureOutput = captureOutput;

            _stringRepresentation = (CaptureError ? "CaptureError" : "")
                                    + (CaptureError && CaptureOutput ? " | " : "")
                                    + (CaptureOutput ? "CaptureOutput" : "");
        }

        public static ProcessCapture Output() => new(false, true);
        public static ProcessCapture Error() => new(true, false);
        public static ProcessCapture Both() => new(true, true);
        public static ProcessCapture None() => new(false, false);
        public override string ToString() => string.IsNullOrEmpty(_stringRepresentation) ? "NoCapture" : _stringRepresentation;

        private readonly string _stringRepresentation;
    }
}
