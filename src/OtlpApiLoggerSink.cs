/*
 * Sends API logs, events and exceptions to OpenTelemetry and wires OpenTelemetry into an ASP.NET
 * Core host. The constructor builds a private logger factory with an OTLP exporter, which Log and
 * LogException write through. LogEvent and LogException also attach to the current Activity.
 * ConfigureForServices separately sets up host-wide metrics, tracing and logging. All these
 * pipelines share the same resource attributes and exporter settings.
 */
using Jalvavik.Api.Logger.Abstract;

using OpenTelemetry.Logs;
using OpenTelemetry;
using OpenTelemetry.Exporter;
using OpenTelemetry.Resources;

using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using OpenTelemetry.Instrumentation.Http;
using OpenTelemetry.Instrumentation.AspNetCore;

using OpenTelemetry.Trace;
using System.Diagnostics;
using OpenTelemetry.Metrics;

namespace Jalvavik.Api.Logger.OpenTelemetry
{
    public class OtlpApiLoggerSink : IApiLoggerSink
    {
        private readonly ILogger _logger;
        private readonly ApiOtlpOptions _options;

        public string Name => "OtlpApiLoggerSink";

        /// <summary>
        /// Every exported signal carries the service name with a generated instance id. The
        /// environment is stored under both the deployment.environment and environment keys.
        /// </summary>
        private ResourceBuilder ConfigureResourceBuilder(ResourceBuilder builder) => builder
            .AddService(_options.ServiceName, autoGenerateServiceInstanceId: true)
            .AddAttributes(new Dictionary<string, object>
            {
                ["deployment.environment"] = _options.Environment,
                ["environment"] = _options.Environment
            });

        /// <summary>
        /// Both the tracing and the log exporters use this endpoint. When Headers is null, the
        /// exporter keeps whatever header value it already had.
        /// </summary>
        private OtlpExporterOptions ConfigureTracingExporter(OtlpExporterOptions options)
        {
            options.Endpoint = new Uri(_options.OtlpTracesEndpoint);
            if (_options.Headers != null)            
                options.Headers = string.Join(",", _options.Headers);            
            
            return options;
        }

        /// <summary>
        /// The Uri constructor throws if the endpoint string is null or not an absolute URI.
        /// </summary>
        private OtlpExporterOptions ConfigureMetricsExporter(OtlpExporterOptions options)
        {
            options.Endpoint = new Uri(_options.OtlpMetricsEndpoint);
            if (_options.Headers != null)            
                options.Headers = string.Join(",", _options.Headers);            
            
            return options;
        }

        /// <summary>
        /// Each read creates a new default builder, so each logging setup gets its own resource.
        /// </summary>
        private ResourceBuilder OtlpResourceBuilder => ConfigureResourceBuilder(ResourceBuilder.CreateDefault());

        public OtlpApiLoggerSink(ApiOtlpOptions options)
        {
            _options = options;
            
            // This factory belongs to the sink and is separate from the host's logging. With a
            // minimum level of Trace, no record is dropped by level here.
            var factory = LoggerFactory.Create(builder => builder
                .AddOpenTelemetry(loggerOptions =>
                {
                    loggerOptions.IncludeFormattedMessage = true;
                    loggerOptions.IncludeScopes = true;
                    loggerOptions.SetResourceBuilder(OtlpResourceBuilder);
                    loggerOptions.AddOtlpExporter(exporterOptions => ConfigureTracingExporter(exporterOptions));
                }).SetMinimumLevel(LogLevel.Trace));
            // Disposing the factory on process exit also disposes its OpenTelemetry provider and
            // exporter.
            AppDomain.CurrentDomain.ProcessExit += (_, _) => factory.Dispose();

            _logger = factory.CreateLogger(nameof(OtlpApiLoggerSink));
        }

        public void ConfigureForApp(WebApplication app)
        {}

        public void ConfigureForServices(WebApplicationBuilder builder)
        {
            // The caller's hooks run after the built-in ASP.NET Core and HttpClient
            // instrumentation and before the exporter is added.
            builder.Services.AddOpenTelemetry()
                .ConfigureResource(r => ConfigureResourceBuilder(r))
                .WithMetrics(metrics =>
                {
                    metrics.AddAspNetCoreInstrumentation().AddHttpClientInstrumentation();
                    _options.ConfigureMeterProvider?.Invoke(metrics);
                    metrics.AddOtlpExporter(options => ConfigureMetricsExporter(options));
                })
                .WithTracing(traces =>
                {
                    traces.AddAspNetCoreInstrumentation();
                    traces.AddHttpClientInstrumentation();
                    _options.ConfigureTracerProvider?.Invoke(traces);
                    traces.AddOtlpExporter(options => ConfigureTracingExporter(options));
                });

            builder.Services.AddLogging(logging =>
            {
                // Removes the providers registered so far, so host logs go to the OpenTelemetry
                // provider added here.
                logging.ClearProviders();
                logging.AddOpenTelemetry(options => 
                {
                    options.IncludeFormattedMessage = true;
                    options.IncludeScopes = true;
                    options.SetResourceBuilder(OtlpResourceBuilder);
                    options.AddOtlpExporter(exporterOptions => ConfigureTracingExporter(exporterOptions));
                }).SetMinimumLevel(LogLevel.Trace);
            });                            
        }

        /// <summary>
        /// Any value outside the named cases falls back to Debug.
        /// </summary>
        private Microsoft.Extensions.Logging.LogLevel GetLogLevel(ApiLogLevel logLevel) => logLevel switch
        {
            ApiLogLevel.Trace => Microsoft.Extensions.Logging.LogLevel.Trace,
            ApiLogLevel.Debug => Microsoft.Extensions.Logging.LogLevel.Debug,
            ApiLogLevel.Information => Microsoft.Extensions.Logging.LogLevel.Information,
            ApiLogLevel.Warning => Microsoft.Extensions.Logging.LogLevel.Warning,
            ApiLogLevel.Error => Microsoft.Extensions.Logging.LogLevel.Error,
            ApiLogLevel.Critical => Microsoft.Extensions.Logging.LogLevel.Critical,
            ApiLogLevel.None => Microsoft.Extensions.Logging.LogLevel.None,
            _ => Microsoft.Extensions.Logging.LogLevel.Debug
        };
        
        /// <summary>
        /// Does nothing when no Activity is current. When tags are given, they are stored together
        /// with the context under the key "context". A repeated key, or a key equal to "context",
        /// makes Add throw.
        /// </summary>
        public void LogEvent(string context, string message, (string key, object value)[] tags = null)
        {
            if (tags != null)
            {
                Dictionary<string, object> stateTags = new() { ["context"] = context };
                foreach ((string key, object value) tag in tags)
                {
                    stateTags.Add(tag.key, tag.value);
                }
                Activity.Current?.AddEvent(new ActivityEvent(message, tags : new ActivityTagsCollection(stateTags)));

                return;
            }

            Activity.Current?.AddEvent(new ActivityEvent(message));
        }        

        /// <summary>
        /// IncludeScopes makes the scope's entries appear as attributes on the exported record. A
        /// duplicate key, or one named "context", throws before anything is logged.
        /// </summary>
        public void Log(string context, ApiLogLevel logLevel, string message, (string key, object value)[] attributes = null)
        {
            Dictionary<string, object> tags = new() { ["context"] = context };

            if (attributes != null)
            {
                foreach ((string key, object value) tag in attributes)
                {
                    tags.Add(tag.key, tag.value);
                }
            }
            
            // The tags go into a scope; the message is kept whole, never read as a template.
            using var scope = _logger.BeginScope(tags);
            // The event id is the default (0), and no exception is attached.
            _logger.Log(GetLogLevel(logLevel), default, new[] { new KeyValuePair<string, object>("{OriginalFormat}", message) }, null, (_, _) => message);
        }

        /// <summary>
        /// Logs at Error with the exception's message as text, and also records the exception on
        /// the current Activity if one exists.
        /// </summary>
        public void LogException(string context, Exception exception)
        {
            _logger.LogError(exception, exception.Message);
            Activity.Current?.AddException(exception);
        }    
    }
}
