/*
 * Maps exceptions from license checking to user-facing German messages. Each static Error entry
 * pairs an exact exception type with a header, a body built from the exception, a severity and an
 * optional follow-up action. Find looks up the entry for an exception in Errors and falls back to
 * the generic Fehler entry. ErrorHandler then shows that entry and runs its action.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using License.Library.Exceptions;

namespace License.UI.Error
{
    public class Error
    {
        /// <summary>
        /// Only this entry and TimeoutFehler set Type to Warning; every other entry keeps the
        /// default Error severity.
        /// </summary>
        public static Error VerbindungsFehler = new Error { Header = "Keine Verbindung zum Lizenzserver", Body = ex => $"Der Lizenzserver ist nicht erreichbar.\r\n\r\nBitte prüfen Sie Ihre Internetverbindung und versuchen Sie es erneut.\r\n\r\nTechnische Details: {ex.Message}", ExceptionType = typeof(HttpRequestException), Type = ErrorType.Warning };
        public static Error TimeoutFehler = new Error { Header = "Zeitüberschreitung", Body = ex => "Die Verbindung zum Lizenzserver hat zu lange gedauert.\r\n\r\nBitte prüfen Sie Ihre Internetverbindung und versuchen Sie es erneut.", ExceptionType = typeof(TaskCanceledException), Type = ErrorType.Warning };
        /// <summary>
        /// The safe cast with null-conditional access lets the body still render, with empty parts,
        /// if it is given another exception type.
        /// </summary>
        public static Error ApiHttpFehler = new Error { Header = "Fehler bei der API-Abfrage", Body = ex => { var mex = ex as ApiHttpException; return $"Es gab einen Fehler in der HTTP-Abfrage der API: {mex?.Message}\r\nFehler: {mex?.InnerException}"; }, ExceptionType = typeof(ApiHttpException) };
        /// <summary>
        /// The hard cast holds only because Find returns this entry for an exact ApiException;
        /// calling Body with another type throws InvalidCastException.
        /// </summary>
        public static Error ApiFehler = new Error { Header = "Fehler bei der Lizenzprüfung", Body = ex => { var mex = (ApiException)ex; return $"Es ist ein Fehler bei der Prüfung der Lizenz aufgetreten.\r\nFehler: {mex.Message}\r\nStatus: {mex.Status}"; }, ExceptionType = typeof(ApiException) };
        public static Error HashFehler = new Error { Header = "Fehler bei der Lizenzprüfung", Body = ex => { var mex = (InvalidResponseHashException)ex; return $"Es ist ein Fehler bei der Abfrage der Lizenz am Server aufgetreten\r\nErwartet: {mex.ExpectedHash}\r\nErhalten: {mex.ReceivedHash}"; }, ExceptionType = typeof(InvalidResponseHashException) };
        public static Error LizenzModifiziert = new Error { Header = "Fehler bei der Lizenzprüfung", Body = ex => "Die Daten der Lizenz wurden lokal bearbeitet", ExceptionType = typeof(InvalidHashException) };
        public static Error IPBlock = new Error { Header = "Am Server gesperrt", Body = ex => "Sie wurden vorrübergehend am Server gesperrt. Melden Sie sich ggf. bei der Ixnotor.", ExceptionType = typeof(LicenseIpBlockedException) };
        public static Error UngültigeAntwort = new Error { Header = "Ungültige Antwort", Body = ex => "Der Server hat Ihnen eine ungültige Antwort zurückgegeben.", ExceptionType = typeof(LicenseResponseInvalidException) };
        /// <summary>
        /// Fehler is not in Errors, so it never matches by type; Find returns it only as the
        /// fallback.
        /// </summary>
        public static Error Fehler = new Error { Header = "Fehler bei der Lizenzprüfung", Body = ex => $"Es ist ein Fehler bei der Lizenzprüfung aufgetreten.\r\nFehler: {ex.Message}" };

        /// <summary>
        /// Find searches this list in order. Because matching is by exact type, order matters only
        /// if two entries share a type, and then the earlier one wins.
        /// </summary>
        public static List<Error> Errors = [
            VerbindungsFehler,
            TimeoutFehler,
            ApiHttpFehler,
            ApiFehler,
            HashFehler,
            IPBlock,
            UngültigeAntwort,
            LizenzModifiziert
        ];

        /// <summary>
        /// ErrorHandler checks Show and Ignore separately: Show decides whether handlers are
        /// called, and Ignore decides whether Action runs.
        /// </summary>
        public bool Show { get; set; } = true;
        public string Header { get; set; } = string.Empty;
        /// <summary>
        /// The default returns an empty string, so an entry built without a Body still yields
        /// non-null text.
        /// </summary>
        public Func<Exception, string> Body { get; set; } = ex => string.Empty;
        public ErrorType Type { get; set; } = ErrorType.Error;
        public bool Ignore { get; set; } = false;
        /// <summary>
        /// None of the predefined entries set an Action, so it runs only if a caller assigns one.
        /// </summary>
        public Action Action { get; set; } = null;
        public Type ExceptionType { get; set; } = typeof(Exception);

        /// <summary>
        /// Does nothing when Ignore is set or Action is null, which is the case for every
        /// predefined entry until an Action is assigned.
        /// </summary>
        public void Run()
        {
            if (!Ignore && Action is not null)
                Action();
        }

        /// <summary>
        /// Compares exact runtime types, so a subclass of a listed exception falls through to
        /// Fehler. For example, a type derived from HttpRequestException gets the generic body, not
        /// VerbindungsFehler. A null ex throws at GetType.
        /// </summary>
        public static Error Find(Exception ex)
        {
            foreach (var err in Errors)
                if (ex.GetType() == err.ExceptionType)
                    return err;

            return Fehler;
        }
    }
}
