/*
 * Caps the size of the AdditionalInfo property on every event.
 */
using Serilog.Core;
using Serilog.Events;
using Newtonsoft.Json;
using Serilog.Formatting.Json;

namespace Peldera.Logging.Logger 
{
    public class LogEventSizeLimitEnricher : ILogEventEnricher
    {
        const int _fieldSizeMaxLimit = 15000;
        const string _additionalInfoKey = "AdditionalInfo";

        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            if (logEvent.Properties.TryGetValue(_additionalInfoKey, out var additionalInfoObject))
            {
                // Newtonsoft serializes Serilog's property value object, so the length counted is
                // that of this representation, not of the original data.
                var additionalInfo = JsonConvert.SerializeObject(additionalInfoObject);

                // At 15,000 characters or more, for example 20,000, the property is replaced by a
                // notice plus the first 14,999 characters; a length of 14,999 passes unchanged.
                if (additionalInfo.Length >= _fieldSizeMaxLimit)
                {
                    logEvent.AddOrUpdateProperty(new LogEventProperty(_additionalInfoKey, new ScalarValue(new
                    {
                        AdditionalInfo =
                            $"AdditionalInfo field size exceeded {nameof(_fieldSizeMaxLimit)}: {_fieldSizeMaxLimit}; " +
                            "AdditionalInfo truncated object: " +
                            additionalInfo.Substring(0, _fieldSizeMaxLimit - 1)
                    })));
                }
            }
        }
    }
}
