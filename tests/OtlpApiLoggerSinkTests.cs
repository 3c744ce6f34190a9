/*
 * Tests the OTLP sink end to end against the stub collector, which is started once on a free local
 * port and queues every export in one static queue shared by all tests. Each test gives its sink
 * its own service name, so WaitFor can find that test's exports by the name among their texts.
 * Assertions then search the texts joined with '|', relying on the order in which the stub reads
 * the fields.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.Metrics;
using Jalvavik.Api.Logger.Abstract;
using Jalvavik.Api.Logger.Dependency;
using Jalvavik.Api.Logger.OpenTelemetry;
using Jalvavik.Api.Logger.OpenTelemetry.Dependency;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using OtlpCollector;
using Xunit;

public class OtlpApiLoggerSinkTests
{
    /// <summary>
    /// The collector's request threads fill this queue while the tests read it, hence a concurrent
    /// queue.
    /// </summary>
    private static readonly ConcurrentQueue<Export> Received = new();
    private static readonly string Endpoint = StartCollector();

    private static string StartCollector()
    {
        // Port 0 lets Kestrel pick a free port; once StartAsync has finished, Urls holds the bound
        // address.
        var collector = Collector.Create(new[] { "--urls", "http://127.0.0.1:0" }, Received.Enqueue);
        collector.StartAsync().Wait();
        return collector.Urls.First();
    }

    private static ApiOtlpOptions Options(string service) => new()
    {
        OtlpTracesEndpoint = Endpoint,
        OtlpMetricsEndpoint = Endpoint,
        ServiceName = service,
        Environment = "test-env",
        Headers = new[] { "x-api-key=secret" }
    };

    /// <summary>
    /// Sinks[0] is the sink just added, since each call starts from a new ApiLogOptions.
    /// </summary>
    private static IApiLoggerSink Sink(ApiOtlpOptions options) => new ApiLogOptions().AddOtlpApiLoggerSink(options).Sinks[0];

    /// <summary>
    /// Polls, for at most 30 s, until an export of the signal from the service holds the text;
    /// returns all such exports' texts joined with '|'.
    /// </summary>
    private static string WaitFor(string signal, string service, string text)
    {
        for (var attempt = 0; attempt < 300; attempt++)
        {
            var exports = Received.Where(e => e.Signal == signal && e.Texts.Contains(service)).ToList();
            if (exports.Any(e => e.Texts.Contains(text)))
            {
                // Every matching export, not just the one holding the text, must carry the
                // configured header; 300 tries of 100 ms each give the 30 s limit.
                Assert.All(exports, e => Assert.Contains("x-api-key=secret", e.Headers));
                return string.Join("|", exports.SelectMany(e => e.Texts));
            }
            Thread.Sleep(100);
        }
        throw new TimeoutException($"no {signal} export from {service} holding {text}");
    }

    [Fact]
    public void AddOtlpApiLoggerSinkAddsOneSinkEachCall()
    {
        var options = new ApiLogOptions();
        Assert.Same(options, options.AddOtlpApiLoggerSink(Options("register")));
        options.AddOtlpApiLoggerSink(Options("register"));
        Assert.Equal(2, options.Sinks.Count);
        Assert.All(options.Sinks, sink => Assert.IsType<OtlpApiLoggerSink>(sink));
    }

    [Fact]
    public void LogSendsRecordWithContextAttributesAndResource()
    {
        Sink(Options("log-svc")).Log("orders", ApiLogLevel.Warning, "order {id} placed {at}", new (string, object)[] { ("orderId", "A-17") });
        var texts = WaitFor("logs", "log-svc", "order {id} placed {at}");
        // The level name is expected right before the body, followed by the context and then the
        // caller's attributes as key|value pairs.
        Assert.Contains("|Warning|order {id} placed {at}|", texts);
        Assert.Contains("|context|orders|orderId|A-17", texts);
        Assert.Contains("deployment.environment|test-env|environment|test-env|service.name|log-svc", texts);
    }

    [Fact]
    public void LogMapsEachLevelAndUnknownToDebug()
    {
        var sink = Sink(Options("level-svc"));
        // 42 matches no level, so its record "at 42" must appear as Debug; it is logged last, and
        // its text is the one waited for.
        var levels = Enum.GetValues<ApiLogLevel>().Where(l => l != ApiLogLevel.None).Append((ApiLogLevel)42).ToList();
        levels.ForEach(level => sink.Log("levels", level, $"at {(int)level}"));
        var texts = WaitFor("logs", "level-svc", "at 42");
        levels.ForEach(level => Assert.Contains($"|{(Enum.IsDefined(level) ? level : ApiLogLevel.Debug)}|at {(int)level}|", texts));
    }

    [Fact]
    public void LogEventAddsEventToCurrentActivityOnly()
    {
        var sink = Sink(Options("event-svc"));
        // No activity is current here, so this event must not appear among the events checked
        // below.
        sink.LogEvent("orders", "no activity");
        using var activity = new Activity("request").Start();
        sink.LogEvent("orders", "order tagged", new (string, object)[] { ("orderId", "A-17") });
        sink.LogEvent("orders", "order plain");
        var events = activity.Events.ToList();
        Assert.Equal(new[] { "order tagged", "order plain" }, events.Select(e => e.Name));
        // The context is expected as the first tag, ahead of the caller's tags; with no caller
        // tags, no tags at all are expected, not even the context.
        Assert.Equal(new KeyValuePair<string, object>[] { new("context", "orders"), new("orderId", "A-17") }, events[0].Tags);
        Assert.Empty(events[1].Tags);
    }

    [Fact]
    public void LogExceptionSendsErrorRecordAndMarksActivity()
    {
        using var activity = new Activity("request").Start();
        Sink(Options("exception-svc")).LogException("orders", new InvalidOperationException("stock ran out"));
        // The exception event is checked at once on the activity, while the log record is awaited
        // from the collector.
        Assert.Contains(activity.Events, e => e.Name == "exception");
        var texts = WaitFor("logs", "exception-svc", "stock ran out");
        Assert.Contains("|Error|exception.type|InvalidOperationException|exception.message|stock ran out|", texts);
    }

    [Fact]
    public async Task ConfigureForServicesExportsHostTracesMetricsAndLogs()
    {
        using var source = new ActivitySource("Test.Source");
        using var meter = new Meter("Test.Meter");
        var orders = meter.CreateCounter<int>("test.orders");
        var options = Options("host-svc");
        // Without these registrations, the test's activity and counter would not be exported at
        // all.
        options.ConfigureTracerProvider = traces => traces.AddSource("Test.Source");
        options.ConfigureMeterProvider = metrics => metrics.AddMeter("Test.Meter");
        var sink = Sink(options);
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        sink.ConfigureForServices(builder);
        var app = builder.Build();
        sink.ConfigureForApp(app);
        app.MapGet("/orders/{id}", (string id) =>
        {
            using var load = source.StartActivity("load order");
            orders.Add(1);
            return id;
        });
        await app.StartAsync();
        using (var client = new HttpClient())
            Assert.Equal("7", await client.GetStringAsync($"{app.Urls.First()}/orders/7"));
        await app.StopAsync();
        await app.DisposeAsync();

        // The trace is expected to hold the route template rather than the path /orders/7, next to
        // the child activity's name.
        Assert.Contains("load order", WaitFor("trace", "host-svc", "/orders/{id}"));
        Assert.Contains("test.orders", WaitFor("metrics", "host-svc", "http.server.request.duration"));
        // The host's own startup log is expected among the service's log exports.
        Assert.Contains("Microsoft.Hosting.Lifetime", WaitFor("logs", "host-svc", "Application started. Press Ctrl+C to shut down."));
    }
}
