// Stand-in for an OpenTelemetry collector: receives OTLP/gRPC exports over HTTP/2 without TLS and
// hands each on as its signal, its non-protocol headers and the texts of its protobuf message.
using System.Text;
using Microsoft.AspNetCore.Server.Kestrel.Core;

namespace OtlpCollector
{
    public record Export(string Signal, string[] Headers, List<string> Texts)
    {
        public override string ToString() =>
            $"{Signal} headers=[{string.Join(",", Headers)}] texts=[{string.Join(" | ", Texts)}]";
    }

    public static class Collector
    {
        private static readonly string[] ProtocolHeaders = { "Host", "Content-Type", "Content-Length", "TE", "User-Agent" };

        public static WebApplication Create(string[] args, Action<Export> received)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.ClearProviders();
            // Only cleartext HTTP/2 is served, so OTLP sent over HTTP/1.1 is not received.
            builder.WebHost.ConfigureKestrel(k => k.ConfigureEndpointDefaults(l => l.Protocols = HttpProtocols.Http2));
            var app = builder.Build();
            app.MapPost("/opentelemetry.proto.collector.{signal}.v1.{service}/Export", async (HttpContext context, string signal) =>
            {
                using var body = new MemoryStream();
                // Unlike a gRPC server, the stub ignores the frame's compression flag and length,
                // so a compressed request is walked as raw bytes.
                await context.Request.Body.CopyToAsync(body);
                // A gRPC frame: one compression flag byte and a 4-byte length before the message.
                var message = body.ToArray()[5..];
                var headers = context.Request.Headers
                    .Where(h => !h.Key.StartsWith(':') && !h.Key.StartsWith("grpc-", StringComparison.OrdinalIgnoreCase)
                        && !ProtocolHeaders.Contains(h.Key, StringComparer.OrdinalIgnoreCase))
                    .Select(h => $"{h.Key}={h.Value}").ToArray();
                var texts = new List<string>();
                Walk(message, texts);
                received(new Export(signal, headers, texts));
                context.Response.ContentType = "application/grpc";
                await context.Response.Body.WriteAsync(new byte[5]);
                context.Response.AppendTrailer("grpc-status", "0");
            });
            return app;
        }

        /// <summary>
        /// Walks protobuf fields; returns false where the bytes are no valid message.
        /// </summary>
        private static bool Walk(byte[] message, List<string> texts)
        {
            var position = 0;
            while (position < message.Length)
            {
                if (!TryReadVarint(message, ref position, out var key))
                    return false;
                switch (key & 7)
                {
                    case 0:
                        if (!TryReadVarint(message, ref position, out _))
                            return false;
                        break;
                    case 1:
                        position += 8;
                        break;
                    case 5:
                        position += 4;
                        break;
                    case 2:
                        if (!TryReadVarint(message, ref position, out var length) || length > (ulong)(message.Length - position))
                            return false;
                        var field = message[position..(position + (int)length)];
                        position += (int)length;
                        // Unlike a collector, which decodes fields by the OTLP schema, the stub
                        // guesses: valid UTF-8 without control characters counts as text, and
                        // anything else is tried as a nested message.
                        var text = ToText(field);
                        if (text != null)
                            texts.Add(text);
                        else
                        {
                            var nested = new List<string>();
                            if (Walk(field, nested))
                                texts.AddRange(nested);
                        }
                        break;
                    default:
                        return false;
                }
            }
            return position == message.Length;
        }

        private static bool TryReadVarint(byte[] message, ref int position, out ulong value)
        {
            value = 0;
            for (var shift = 0; shift < 64 && position < message.Length; shift += 7)
            {
                var b = message[position++];
                value |= (ulong)(b & 0x7F) << shift;
                if (b < 0x80)
                    return true;
            }
            return false;
        }

        private static string ToText(byte[] field)
        {
            try
            {
                var text = new UTF8Encoding(false, true).GetString(field);
                return text.Length > 0 && !text.Any(char.IsControl) ? text : null;
            }
            catch (DecoderFallbackException)
            {
                return null;
            }
        }
    }
}
