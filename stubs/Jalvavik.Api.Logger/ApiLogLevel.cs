// Stand-in for the host logging library's log levels; the real library is served nowhere.
namespace Jalvavik.Api.Logger.Abstract
{
    public enum ApiLogLevel
    {
        Trace,
        Debug,
        Information,
        Warning,
        Error,
        Critical,
        None
    }
}
