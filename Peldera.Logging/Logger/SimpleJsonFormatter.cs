/*
 * Writes each log event as one compact JSON object per line. The fixed fields come first: UTC
 * timestamp, raw message template, rendered values of formatted tokens, level and exception. Every
 * event property then follows as a top-level field.
 */
using System;
using System.IO;
using Serilog.Events;
using Serilog.Formatting.Json;
using Serilog.Parsing;
using System.Linq;

namespace Peldera.Logging.Logger
{
    public sealed class SimpleJsonFormatter : Serilog.Formatting.ITextFormatter
    {
        readonly JsonValueFormatter _valueFormatter;
        public SimpleJsonFormatter(JsonValueFormatter valueFormatter = null)
        {
            // With the default formatter, type tags on structured values are written under the
            // "$type" key.
            _valueFormatter = valueFormatter ?? new JsonValueFormatter(typeTagName: "$type");
        }

        public void Format(LogEvent logEvent, TextWriter output)
        {
            FormatEvent(logEvent, output, _valueFormatter);
            output.WriteLine();
        }

        public static void FormatEvent(LogEvent logEvent, TextWriter output, JsonValueFormatter valueFormatter)
        {
            if (logEvent == null) throw new ArgumentNullException(nameof(logEvent));
            if (output == null) throw new ArgumentNullException(nameof(output));
            if (valueFormatter == null) throw new ArgumentNullException(nameof(valueFormatter));
            output.Write("{\"@timestamp\":\"");
            output.Write(logEvent.Timestamp.UtcDateTime.ToString("O"));
            output.Write("\",\"@mt\":");
            // Only the template is written, not the rendered message; with ExtendedLogger's
            // "{Message}" template, the actual text appears in the Message property.
            JsonValueFormatter.WriteQuotedJsonString(logEvent.MessageTemplate.Text, output);

            // Formatted tokens such as {Elapsed:0.00} are rendered with their format, in template
            // order, into the @r array; the array is omitted when no token has a format.
            var tokensWithFormat = logEvent.MessageTemplate.Tokens
                .OfType<PropertyToken>()
                .Where(pt => pt.Format != null);

            if (tokensWithFormat.Any())
            {
                output.Write(",\"@r\":[");
                string delim = "";
                foreach (var r in tokensWithFormat)
                {
                    output.Write(delim);
                    delim = ",";
                    var space = new System.IO.StringWriter();
                    r.Render(logEvent.Properties, space);
                    JsonValueFormatter.WriteQuotedJsonString(space.ToString(), output);
                }
                output.Write(']');
            }

            output.Write(",\"Level\":\"");
            output.Write(logEvent.Level);
            // The level is written by name, for example Warning.
            output.Write('\"');

            if (logEvent.Exception != null)
            {
                output.Write(",\"Exception\":");
                // Exception ToString gives the type, message and stack trace as one escaped
                // string.
                JsonValueFormatter.WriteQuotedJsonString(logEvent.Exception.ToString(), output);
            }

            foreach (var property in logEvent.Properties)
            {
                var name = property.Key;
                // A property named @mt becomes @@mt, so event properties cannot collide with the
                // fixed @ fields.
                if (name.Length > 0 && name[0] == '@')
                {
                    // Escape first '@' by doubling
                    name = '@' + name;
                }
                output.Write(',');
                JsonValueFormatter.WriteQuotedJsonString(name, output);
                output.Write(':');
                valueFormatter.Format(property.Value, output);
            }

            output.Write('}');
        }
    }
}
