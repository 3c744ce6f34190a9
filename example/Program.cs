// Example web API doing the host logging library's part: it creates the sink, lets it configure
// the app and calls it while serving.
using Jalvavik.Api.Logger.Abstract;
using Jalvavik.Api.Logger.Dependency;
using Jalvavik.Api.Logger.OpenTelemetry;
using Jalvavik.Api.Logger.OpenTelemetry.Dependency;

var builder = WebApplication.CreateBuilder(args);
var config = builder.Configuration;
var logOptions = new ApiLogOptions().AddOtlpApiLoggerSink(new ApiOtlpOptions
{
    OtlpTracesEndpoint = config["OtlpTracesEndpoint"] ?? "http://127.0.0.1:4317",
    OtlpMetricsEndpoint = config["OtlpMetricsEndpoint"] ?? "http://127.0.0.1:4317",
    ServiceName = config["ServiceName"] ?? "example-api",
    Environment = builder.Environment.EnvironmentName,
    Headers = config["Headers"]?.Split(',')
});

// Sinks register services here, before Build, because the service collection can no longer change
// once the app is built; the app-level step follows after Build.
foreach (var sink in logOptions.Sinks)
    sink.ConfigureForServices(builder);
var app = builder.Build();
foreach (var sink in logOptions.Sinks)
    sink.ConfigureForApp(app);

app.MapGet("/items/{item}", (string item) =>
{
    var attributes = new (string, object)[] { ("item", item) };
    foreach (var sink in logOptions.Sinks)
    {
        sink.Log("items", ApiLogLevel.Information, "Item requested", attributes);
        sink.LogEvent("items", "item requested", attributes);
    }
    return item;
});

app.MapGet("/fail", () =>
{
    try
    {
        // The exception is thrown and caught, not just created, so it carries a stack trace when
        // the sinks log it.
        throw new InvalidOperationException("Provoked failure");
    }
    catch (Exception exception)
    {
        foreach (var sink in logOptions.Sinks)
            sink.LogException("fail", exception);
    }
    return "failure logged";
});

app.Run();
