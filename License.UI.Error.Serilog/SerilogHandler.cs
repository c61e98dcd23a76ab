/*
 * Turns an Error and optional exception into one Serilog line, choosing the log level from the
 * error's type.
 */
using System;
using Serilog;

namespace License.UI.Error;

public class SerilogHandler : IErrorHandler
{
    public ILogger Logger { get; set; }

    public SerilogHandler(ILogger logger)
    {
        Logger = logger;
    }

    private void Log(ErrorType type, string log)
    {
        switch (type)
        {
            case ErrorType.Information: Logger.Information(log); break;
            // Every non-Information type is logged as an error.
            default: Logger.Error(log); break;
        }
    }

    public void Handle(Error data, Exception? ex)
    {
        var description = data.Body(ex);
        // A body containing {ex} gets the exception's full text; with no exception the placeholder
        // stays as written.
        if (ex != null)
        {
            description = description.Replace("{ex}", ex.ToString());
        }

        Log(data.Type, $"{data.Header} : {description}");
    }
}
