using Serilog;

namespace License.UI.Error;

public static class SerilogErrorExtension
{
    public static ErrorHandler Serilog(this ErrorHandler handler, ILogger logger)
    {
        return handler.Register(new SerilogHandler(logger));
    }
}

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
            case ErrorType.Light:
                Logger.Information(log);
                break;

            case ErrorType.Grave:
            default:
                Logger.Error(log);
                break;
        }
    }

    public void Handle(Error data, System.Exception ex)
    {
        var body = data.Body(ex);
        if (ex is not null) body = body.Replace("{ex}", ex.ToString());
        Log(data.Type, data.Header + " : " + body);
    }
}
