/*
 * Options for the OTLP sink: separate endpoints for traces and metrics, the service name and
 * environment stamped on every signal, and optional caller hooks.
 */
using OpenTelemetry.Metrics;
using OpenTelemetry.Trace;

namespace Jalvavik.Api.Logger.OpenTelemetry
{
    public class ApiOtlpOptions
    {
        public required string OtlpTracesEndpoint { get; set; }
        public required string OtlpMetricsEndpoint { get; set; }

        public required string ServiceName { get; set; }

        public required string Environment { get; set; }

        /// <summary>
        /// Joined with commas into the exporter's Headers string, for example ["a=1","b=2"] becomes
        /// "a=1,b=2".
        /// </summary>
        public string[] Headers { get; set; }

        public Action<MeterProviderBuilder> ConfigureMeterProvider { get; set; }
        public Action<TracerProviderBuilder> ConfigureTracerProvider { get; set; }        
    }    
}
