// Stand-in for the host logging library's options, which hold the sinks the host calls in order.
using System.Collections.Generic;
using Jalvavik.Api.Logger.Abstract;

namespace Jalvavik.Api.Logger.Dependency
{
    public class ApiLogOptions
    {
        private readonly List<IApiLoggerSink> _sinks = new();

        public IReadOnlyList<IApiLoggerSink> Sinks => _sinks;

        public void AddSink(IApiLoggerSink sink) => _sinks.Add(sink);
    }
}
