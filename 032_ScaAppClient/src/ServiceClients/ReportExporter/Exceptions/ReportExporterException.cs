/*
 * Signals a report export failure; the exporter logs it with the exception attached.
 */
using System;

namespace ScaAppClient.ServiceClients.ReportExporter.Exceptions
{
    public class ReportExporterException : Exception
    {
        public ReportExporterException(string message) : base(message)
        {
        }
    }
}
