using System;

namespace License.UI.Error
{
    public static class ConsoleErrorExtension
    {
        /// <summary>
        /// Registers a new ConsoleHandler with the handler and returns what Register gives back.
        /// </summary>
        public static ErrorHandler Console(this ErrorHandler handler)
        {
            return handler.Register(new ConsoleHandler());
        }
    }

    public class ConsoleHandler : IErrorHandler
    {
        public void Handle(Error data, Exception ex)
        {
            // Writes one line per error: the type in brackets, then the header, then the body
            // built from the exception.
            Console.WriteLine($"[{data.Type}] - {data.Header} : {data.Body(ex)}");
        }
    }
}
