/*
 * Builds the process's Serilog pipeline, either from a custom configuration or from a ready
 * Serilog configuration, and hands out per-class loggers derived from it. InitializeLogger parses
 * the level, adds the Version, log-context and size-limit enrichers, then attaches the console,
 * Seq and rolling-file sinks that are switched on. InitInstance appends the caller's enrichers and
 * builds the logger. Create adds class, namespace and session properties to that shared logger,
 * and AddEnricher rebuilds the whole pipeline, or enriches the ready one when built from a ready
 * Serilog configuration.
 */
using System;
using Peldera.Logging.Abstractions;
using Peldera.Logging.Abstractions.Interfaces;
using Serilog;
using Peldera.Infra;
using System.Collections.Generic;
using System.Net.Http;
using System.IO;
using Serilog.Core;
using Serilog.Debugging;

namespace Peldera.Logging.Logger
{
    public sealed class ExtendedLoggerFactory : ILoggerFactory
    {
        #region Locals
        /// <summary>
        /// Root logger that Create derives from; each rebuild replaces it, while loggers already
        /// handed out keep the pipeline they were made from.
        /// </summary>
        private ILogger _logger;

        private readonly ICustomLoggerConfiguration _loggerConfiguration;
        /// <summary>
        /// Kept so that every rebuild re-applies all enrichers added so far.
        /// </summary>
        private List<ILogEventEnricher> _eventEnrichers;

        private readonly bool _builtFromSerilogConfiguration;

        private static TextWriter _innerLogWriter;
        #endregion

        #region Const values
        private const string SeqDefaultUrl = "http://localhost:5341";

        private const string FullOutputTemplate =
            "{NewLine}{Timestamp:yyyy-MM-dd'T'HH:mm:sszzz} {Level}\t {Class} {Message} {@AdditionalInfo} {Exception} {Properties:j}";

        /// <summary>
        /// When the current file reaches this size, the sink rolls over to a new file.
        /// </summary>
        private const int FileSizeLimitBytes = 100_000_000; //100mb

        #endregion

        #region Constructors

        public ExtendedLoggerFactory(ICustomLoggerConfiguration loggerConfiguration, List<ILogEventEnricher> eventEnrichers = null)
        {
            _loggerConfiguration = loggerConfiguration;
            _eventEnrichers = eventEnrichers ?? new List<ILogEventEnricher>();
            InitializeLogger();
        }

        /// <summary>
        /// Builds from the given Serilog configuration as is; the custom configuration here is only
        /// a default instance.
        /// </summary>
        public ExtendedLoggerFactory(LoggerConfiguration configuration, List<ILogEventEnricher> eventEnrichers = null)
        {
            _eventEnrichers = eventEnrichers ?? new List<ILogEventEnricher>();
            _loggerConfiguration = new CustomLoggerConfiguration();
            _builtFromSerilogConfiguration = true;

            InitInstance(configuration);
        }
        #endregion

        #region Private Methods
        private void InitializeLogger()
        {
            Ensure.NotNull(nameof(_loggerConfiguration), _loggerConfiguration);

            if (_loggerConfiguration.EnableInnerLog)
                InitSelfSerilogLogger(_loggerConfiguration);

            var config = new LoggerConfiguration();

            //Set log levels 
            var loggerLevelCanBeParsed = Enum.TryParse(_loggerConfiguration.LogEventLevel, out Serilog.Events.LogEventLevel logLevel);
            // Enum.TryParse is case-sensitive, so "information" fails while "Information" parses.
            Ensure.That($"Couldn't parse '{_loggerConfiguration.LogEventLevel}' as {nameof(Serilog.Events.LogEventLevel)}", loggerLevelCanBeParsed);
            config = config.MinimumLevel.Is(logLevel);

            config = config.Enrich.WithProperty("Version", _loggerConfiguration.Version);
            config.Enrich.FromLogContext();

            // Runs on every event before any sink, so an oversized AdditionalInfo is cut once for
            // all outputs.
            config.Enrich.With(new LogEventSizeLimitEnricher());


            if (_loggerConfiguration.EnableStdout)
            {
                if (_loggerConfiguration.Pretty)
                {
                    config.WriteTo.Console(outputTemplate: _loggerConfiguration.PrettyTemplate);
                }
                else
                {
                     config.WriteTo.Console(new SimpleJsonFormatter());
                }
            }
            
            // Seq receives events at the fixed local address; its Debug floor cannot lower the
            // overall minimum set above.
            if (_loggerConfiguration.EnableSeq)
                config = config.WriteTo.Seq(SeqDefaultUrl, restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Debug);

            

            if (!_loggerConfiguration.LogFileLocation.IsNullOrWhitespace())
            {
                // The file name carries the local build time in the form yyyy-MM-dd_HH_mm_ss.log,
                // so each rebuild writes to a new file.
                var logPath = CreateFilePath(_loggerConfiguration.LogFileLocation);
                config = config.WriteTo.File(
                    path: logPath,
                    outputTemplate: FullOutputTemplate,
                    fileSizeLimitBytes: FileSizeLimitBytes,
                    rollOnFileSizeLimit: true,
                    retainedFileCountLimit: _loggerConfiguration.LogFileMaxRetentionCount);
            }

            InitInstance(config);
        }

        private void InitInstance(LoggerConfiguration serilogConfiguration)
        {
            var innerFactory = new DefaultLoggerFactory(serilogConfiguration, _eventEnrichers.ToArray());
            _logger = innerFactory.Create();
        }

        #endregion

        #region ILoggerFactory implementation

        /// <summary>
        /// Class and Namespace come from the type's short name and namespace, and ForContext(type)
        /// adds its full name as the source context; the default sessionId is Guid.Empty, which
        /// adds no SessionId.
        /// </summary>
        public IExtendedLogger Create(Type type, Guid sessionId = new Guid())
        {
            ILogger loggerCopy = this._logger
                .ForContext("Class", type.Name, true)
                .ForContext("Namespace", type.Namespace, true)
                .ForContext(type);

            if (sessionId != Guid.Empty)
                loggerCopy = loggerCopy.ForContext("SessionId", sessionId.ToString(), false);

            return new ExtendedLogger(loggerCopy);
        }

        /// <summary>
        /// Loggers created before this call do not see the new enricher.
        /// </summary>
        public void AddEnricher(ILogEventEnricher enricher)
        {
            _eventEnrichers.Add(enricher);
            if (_builtFromSerilogConfiguration)
                _logger = _logger.ForContext(enricher);
            else
                InitializeLogger();
        }

        #endregion

        #region Private Static Methods
        private static string CreateFilePath(string logFilePathPrefix)
        {
            var dateNow = DateTime.Now;
            var fileToLog = $"{dateNow:yyyy-MM-dd_HH_mm_ss}.log";
            return Path.Combine(logFilePathPrefix, fileToLog);
        }

        //Initialize the Serilog SelfLog
        //The Serilog SelfLog components are independent of main logger.
        private static void InitSelfSerilogLogger(ICustomLoggerConfiguration config)
        {
            // Without a file location nothing is enabled; otherwise the directory is created if
            // absent, File.CreateText overwrites any existing serilog_inner_log.log, and the
            // synchronized writer serializes writes from several threads.
            if (config.LogFileLocation == null)
            {
                return;
            }

            string filePath = Path.GetFullPath(config.LogFileLocation);
            Infra.DirectoryUtils.CreateIfNotExists(filePath);
            SelfLog.Disable();
            _innerLogWriter?.Dispose();
            var innerStream = File.CreateText(Path.Combine(filePath, "serilog_inner_log.log"));
            _innerLogWriter = TextWriter.Synchronized(innerStream);
            SelfLog.Enable(_innerLogWriter);
        }

        #endregion
    }
}
