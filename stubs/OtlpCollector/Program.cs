// Stand-in for an OpenTelemetry collector: prints each OTLP export it receives, one line each.
await OtlpCollector.Collector.Create(args, Console.WriteLine).RunAsync();
