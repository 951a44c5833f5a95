/*
 * Checks that a logger obtained through LogManager writes Information-level entries, with their
 * structured properties, to a single .log file in the configured folder, and drops entries below
 * that level.
 */
using Peldera.Logging.Logger;
using Xunit;

namespace ScaResolver.Tests.Foundation
{
    public class LoggingTests
    {
        [Fact]
        public void LoggerWritesToFileUnderLogFileLocation()
        {
            // A fresh random folder, so the single-file assertion cannot see an earlier log.
            var logFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            LogManager.Initialize(new ExtendedLoggerFactory(new CustomLoggerConfiguration
            {
                Pretty = true,
                LogFileLocation = logFolder,
                EnableStdout = false,
                LogEventLevel = "Information"
            }));

            var logger = LogManager.GetLogger(typeof(LoggingTests));
            logger.Debug("below the level");
            logger.Info("scan started", new { ScanId = "scan-42" });

            var logFile = Assert.Single(Directory.GetFiles(logFolder, "*.log"));
            // FileShare.ReadWrite lets the file be read while the logger may still hold it open
            // for writing.
            using var reader = new StreamReader(new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            var content = reader.ReadToEnd();
            Assert.Contains("scan started", content);
            Assert.Contains("scan-42", content);
            Assert.DoesNotContain("below the level", content);
        }
    }
}
