/*
 * Tests the License.UI error handling. Error.Find maps an exception to a predefined Error by its
 * exact type, and ErrorHandler.Run passes the error to every registered handler and its action,
 * depending on Show and Ignore. The Serilog and console handlers must write the same header and
 * body. Parallel runs are turned off for the assembly because this class changes the shared
 * Error.Fehler settings and Console.Out.
 */
using System.Net.Http;
using License.Library.Exceptions;
using License.UI.Error;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AnhangExporter.Tests;

public class ErrorHandlerTests
{
    private class RecordingHandler : IErrorHandler
    {
        public List<string> Seen { get; } = new();
        public void Handle(Error data, Exception ex) => Seen.Add(data.Header);
    }

    private class ListSink : ILogEventSink
    {
        public List<LogEvent> Events { get; } = new();
        public void Emit(LogEvent logEvent) => Events.Add(logEvent);
    }

    /// <summary>
    /// A subclass of ApiException, used to show that Find falls back to Fehler rather than
    /// ApiFehler.
    /// </summary>
    private class DerivedApiException(int status, string message) : ApiException(status, message);

    [Fact]
    public void Find_matches_the_exact_type_and_falls_back_to_Fehler()
    {
        Assert.Same(Error.ApiFehler, Error.Find(new ApiException(403, "abgelehnt")));
        Assert.Same(Error.VerbindungsFehler, Error.Find(new HttpRequestException("weg")));
        Assert.Same(Error.Fehler, Error.Find(new DerivedApiException(403, "abgeleitet")));
        Assert.Same(Error.Fehler, Error.Find(new InvalidOperationException()));
    }

    [Fact]
    public void Run_calls_every_handler_when_shown_and_the_action_unless_ignored()
    {
        var first = new RecordingHandler();
        var second = new RecordingHandler();
        var handler = new ErrorHandler().Register(first).Register(second);
        int actions = 0;
        // Error.Fehler is a shared static entry, so its Action, Show and Ignore are reset in
        // finally.
        Error.Fehler.Action = () => actions++;
        try
        {
            // With Show on by default, both handlers see the header once and the action runs once.
            handler.Run(new InvalidOperationException("x"));
            Assert.Equal(new[] { Error.Fehler.Header }, first.Seen);
            Assert.Single(second.Seen);
            Assert.Equal(1, actions);

            // With Show off and Ignore on, neither the handlers nor the action run.
            Error.Fehler.Show = false;
            Error.Fehler.Ignore = true;
            handler.Run(new InvalidOperationException("y"));
            Assert.Single(first.Seen);
            Assert.Equal(1, actions);

            // Ignore off with Show still off runs only the action, bringing the count to 2.
            Error.Fehler.Ignore = false;
            handler.Run(new InvalidOperationException("z"));
            Assert.Single(first.Seen);
            Assert.Equal(2, actions);
        }
        finally
        {
            Error.Fehler.Action = null;
            Error.Fehler.Show = true;
            Error.Fehler.Ignore = false;
        }
    }

    [Fact]
    public void Serilog_and_console_handlers_write_header_and_body()
    {
        var sink = new ListSink();
        var logger = new LoggerConfiguration().WriteTo.Sink(sink).CreateLogger();
        var console = new StringWriter();
        var oldOut = System.Console.Out;
        System.Console.SetOut(console);
        try
        {
            new ErrorHandler().Serilog(logger).Console().Run(new ApiException(403, "abgelehnt"));
        }
        finally
        {
            System.Console.SetOut(oldOut);
        }

        // Both outputs carry "Header : Body"; the console line adds the level in brackets in front
        // and ends with a newline.
        var expected = $"{Error.ApiFehler.Header} : {Error.ApiFehler.Body(new ApiException(403, "abgelehnt"))}";
        Assert.Equal(expected, Assert.Single(sink.Events).RenderMessage());
        Assert.Equal(LogEventLevel.Error, sink.Events[0].Level);
        Assert.Equal($"[Error] - {expected}{Environment.NewLine}", console.ToString());
    }
}
