// Stand-in for the host logging library's sink interface; the real library is served nowhere.
using System;
using Microsoft.AspNetCore.Builder;

namespace Jalvavik.Api.Logger.Abstract
{
    public interface IApiLoggerSink
    {
        string Name { get; }

        void ConfigureForServices(WebApplicationBuilder builder);

        void ConfigureForApp(WebApplication app);

        void Log(string context, ApiLogLevel logLevel, string message, (string key, object value)[] attributes = null);

        void LogEvent(string context, string message, (string key, object value)[] tags = null);

        void LogException(string context, Exception exception);
    }
}
