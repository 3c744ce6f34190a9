/*
 * Extension that builds an OTLP sink from the given options, adds it to the logger options and
 * returns them for chaining.
 */
using Jalvavik.Api.Logger.Dependency;

namespace Jalvavik.Api.Logger.OpenTelemetry.Dependency
{
    public static class APILoggerConfigurator
    {
        public static ApiLogOptions AddOtlpApiLoggerSink(this ApiLogOptions options, ApiOtlpOptions otlpOptions)
        {
            options.AddSink(new OtlpApiLoggerSink(otlpOptions));
            return options;
        }
    }
}
