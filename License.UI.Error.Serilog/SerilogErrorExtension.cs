/*
 * Adds a fluent call that registers a Serilog-backed handler on an ErrorHandler.
 */
using Serilog;

namespace License.UI.Error;

public static class SerilogErrorExtension
{
    public static ErrorHandler Serilog(this ErrorHandler handler, ILogger logger)
    {
        return handler.Register(new SerilogHandler(logger));
    }
}
