/*
 * Decides how the service reacts to a caught exception: Retry with a delay, Stop, Success (skip)
 * or Restart, based on the exception and the attempt number in its ErrorContext. HandleErrorAsync
 * first stores the error in a bounded history, then looks up a handler registered for the
 * exception's exact runtime type. Without one it classifies the error by type and message keywords
 * and picks a generic reaction. Every result then updates counters under _statsLock, which
 * GetStatistics reads and ClearStatistics resets. Built-in handlers are registered in the
 * constructor, so a later RegisterHandler for the same type replaces them.
 */
using System.Collections.Concurrent;
using System.Security;
using Microsoft.Extensions.Logging;

namespace AnhangExporter.Core.ErrorHandling;

/// <summary>
/// Intelligenter Error Handler für robuste Service-Fehlerbehandlung
/// </summary>
public class IntelligentErrorHandler : IErrorHandler
{
    private readonly ILogger<IntelligentErrorHandler> _logger;
    /// <summary>
    /// Keyed by exact runtime type: an entry for IOException does not cover its subclasses, which
    /// take the classification path instead.
    /// </summary>
    private readonly ConcurrentDictionary<Type, Func<Exception, ErrorContext, Task<ErrorHandlingResult>>> _customHandlers;
    /// <summary>
    /// Holds at most 1000 records, trimmed from the oldest end by RecordError.
    /// </summary>
    private readonly ConcurrentQueue<ErrorRecord> _errorHistory;
    private int _totalErrors;
    private int _recoveredErrors;
    private int _fatalErrors;
    private DateTime? _lastError;
    private readonly object _statsLock = new();
    /// <summary>
    /// A plain Dictionary, so every read and write happens inside _statsLock.
    /// </summary>
    private readonly Dictionary<Type, int> _exceptionCounts = new();

    public IntelligentErrorHandler(ILogger<IntelligentErrorHandler> logger)
    {
        _logger = logger;
        _customHandlers = new ConcurrentDictionary<Type, Func<Exception, ErrorContext, Task<ErrorHandlingResult>>>();
        _errorHistory = new ConcurrentQueue<ErrorRecord>();
        
        // Runs after both collections exist, because RegisterHandler writes into _customHandlers
        // and logs.
        RegisterBuiltInHandlers();
    }

    public async Task<ErrorHandlingResult> HandleErrorAsync(Exception exception, ErrorContext context)
    {
        // The error is logged and recorded before any handler runs, so it is counted even if a
        // handler throws.
        _logger.LogError(exception, "Handling error in operation: {Operation}", context.Operation);
        
        // Error in Historie speichern
        RecordError(exception, context);
        
        // Spezifische Handler prüfen
        if (_customHandlers.TryGetValue(exception.GetType(), out var handler))
        {
            // A registered handler's result is final; the keyword classification below is not
            // consulted for that type.
            var result = await handler(exception, context);
            // Statistics are updated only after a handler returns a result; if it throws, the
            // counters stay unchanged.
            UpdateStatistics(result);
            return result;
        }
        
        // Standard-Behandlung
        var defaultResult = await ApplyIntelligentHandling(exception, context);
        UpdateStatistics(defaultResult);
        return defaultResult;
    }

    public void RegisterHandler<T>(Func<T, ErrorContext, Task<ErrorHandlingResult>> handler) where T : Exception
    {
        // The cast cannot fail, because lookup uses exception.GetType(), which equals typeof(T)
        // for the stored key. Assigning by indexer replaces any handler already stored for T.
        _customHandlers[typeof(T)] = (ex, ctx) => handler((T)ex, ctx);
        _logger.LogInformation("Registered custom handler for {ExceptionType}", typeof(T).Name);
    }

    public ErrorStatistics GetStatistics()
    {
        lock (_statsLock)
        {
            // GetMostCommonException takes _statsLock again; Monitor locks are re-entrant on the
            // same thread, so this nested call does not block.
            var mostCommonException = GetMostCommonException();
            // Share of results that allowed continuing; for example, 3 recovered out of 4 gives
            // 0.75. With no errors it is 0 instead of a division by zero.
            var recoveryRate = _totalErrors > 0 ? (double)_recoveredErrors / _totalErrors : 0;
            
            return new ErrorStatistics(
                TotalErrors: _totalErrors,
                RecoveredErrors: _recoveredErrors,
                FatalErrors: _fatalErrors,
                LastError: _lastError,
                MostCommonExceptionType: mostCommonException,
                RecoveryRate: recoveryRate
            );
        }
    }

    public void ClearStatistics()
    {
        lock (_statsLock)
        {
            // Counters and per-type counts reset together under the lock, so GetStatistics never
            // sees a partly cleared state.
            _totalErrors = 0;
            _recoveredErrors = 0;
            _fatalErrors = 0;
            _lastError = null;
            _exceptionCounts.Clear();
            
            // Error-Historie teilweise löschen
            var keptRecords = new List<ErrorRecord>();
            while (_errorHistory.TryDequeue(out var record) && keptRecords.Count < 100)
            {
                // Behalte höchstens 100 Einträge
                keptRecords.Add(record);
            }
            
            foreach (var record in keptRecords)
            {
                _errorHistory.Enqueue(record);
            }
        }
        
        // Logged outside the lock to keep the critical section short.
        _logger.LogInformation("Error statistics cleared");
    }

    private void RegisterBuiltInHandlers()
    {
        // Datei- und IO-Fehler
        RegisterHandler<IOException>(HandleFileSystemError);
        // UnauthorizedAccessException, DirectoryNotFoundException and FileNotFoundException need
        // their own entries because lookup is by exact type. The IOException entry does not reach
        // its subclasses.
        RegisterHandler<UnauthorizedAccessException>(HandleAccessError);
        RegisterHandler<DirectoryNotFoundException>(HandleDirectoryNotFoundError);
        RegisterHandler<FileNotFoundException>(HandleFileNotFoundError);
        
        // Timeout-Fehler
        RegisterHandler<TimeoutException>(HandleTimeoutError);
        
        // System-Fehler
        RegisterHandler<InvalidOperationException>(HandleInvalidOperationError);
        RegisterHandler<SecurityException>(HandleSecurityError);
    }

    private async Task<ErrorHandlingResult> ApplyIntelligentHandling(Exception exception, ErrorContext context)
    {
        // Reached only for types without a registered handler, such as EndOfStreamException or
        // ObjectDisposedException.
        var errorPattern = AnalyzeErrorPattern(exception, context);
        
        return errorPattern switch
        {
            ErrorPattern.TransientFailure => await HandleTransientError(exception, context),
            ErrorPattern.ResourceExhaustion => await HandleResourceExhaustionError(exception, context),
            ErrorPattern.ConfigurationIssue => await HandleConfigurationError(exception, context),
            ErrorPattern.PermissionIssue => await HandlePermissionError(exception, context),
            ErrorPattern.CriticalSystemFailure => await HandleCriticalError(exception, context),
            _ => await HandleGenericError(exception, context)
        };
    }

    /// <summary>
    /// Checks run in a fixed order and the first match wins. For example, an ArgumentException
    /// whose message contains "network" is treated as transient, not critical. Because
    /// ArgumentException, NullReferenceException and most runtime exceptions derive from
    /// SystemException, they fall through to CriticalSystemFailure. Unknown is left for non-system
    /// types without matching keywords.
    /// </summary>
    private ErrorPattern AnalyzeErrorPattern(Exception exception, ErrorContext context)
    {
        // Transiente Fehler (können durch Retry behoben werden)
        if (IsTransientError(exception))
            return ErrorPattern.TransientFailure;
            
        // Ressourcen-Probleme
        if (IsResourceExhaustionError(exception))
            return ErrorPattern.ResourceExhaustion;
            
        // Konfigurationsprobleme
        if (IsConfigurationError(exception, context))
            return ErrorPattern.ConfigurationIssue;
            
        // Berechtigungsprobleme
        if (IsPermissionError(exception))
            return ErrorPattern.PermissionIssue;
            
        // Kritische System-Fehler
        if (IsCriticalError(exception))
            return ErrorPattern.CriticalSystemFailure;
            
        return ErrorPattern.Unknown;
    }

    #region Spezifische Error-Handler

    private Task<ErrorHandlingResult> HandleFileSystemError(IOException exception, ErrorContext context)
    {
        _logger.LogWarning("File system error in operation {Operation}: {Message}", 
            context.Operation, exception.Message);
            
        // AttemptNumber 0, 1 and 2 retry after 2^n seconds, that is 1, 2 and 4 seconds. From 3 on
        // the result is Stop.
        if (context.AttemptNumber < 3)
        {
            var delay = TimeSpan.FromSeconds(Math.Pow(2, context.AttemptNumber)); // Exponentieller Backoff
            return Task.FromResult(ErrorHandlingResult.Retry(delay, $"File system error, retrying in {delay.TotalSeconds} seconds"));
        }
        
        return Task.FromResult(ErrorHandlingResult.Stop("File system error persists after multiple attempts", exception));
    }

    private Task<ErrorHandlingResult> HandleAccessError(UnauthorizedAccessException exception, ErrorContext context)
    {
        _logger.LogError(exception, "Access denied in operation {Operation} (Pfad: {FilePath}): {Message}",
            context.Operation, context.FilePath ?? "-", exception.Message);
            
        // Versuche Datei-Lock zu überprüfen
        if (context.AttemptNumber < 3 && !string.IsNullOrEmpty(context.FilePath) && File.Exists(context.FilePath))
        {
            try
            {
                // A read with FileShare.ReadWrite succeeds only if no other handle blocks reading.
                // Success turns the denial into a 5-second retry while AttemptNumber is below 3, and
                // any failure falls through to Stop.
                using var stream = File.Open(context.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                stream.Close();
                
                // Datei ist zugänglich, könnte ein temporäres Problem sein
                return Task.FromResult(ErrorHandlingResult.Retry(
                    TimeSpan.FromSeconds(5), 
                    "File was locked, retrying access"));
            }
            catch
            {
                // Datei ist immer noch gesperrt
            }
        }
        
        // Fehlermeldung mit Pfadangabe
        var enhancedMessage = $"Access denied - check file permissions (Pfad: {context.FilePath ?? "-"}): {exception.Message}";
        return Task.FromResult(ErrorHandlingResult.Stop(enhancedMessage, exception));
    }

    /// <summary>
    /// The retry is quick because the handler has already created the folder itself.
    /// </summary>
    private Task<ErrorHandlingResult> HandleDirectoryNotFoundError(DirectoryNotFoundException exception, ErrorContext context)
    {
        _logger.LogWarning("Directory not found in operation {Operation}: {Message}", 
            context.Operation, exception.Message);
            
        // Versuche fehlendes Verzeichnis zu erstellen
        if (context.AttemptNumber < 3 && !string.IsNullOrEmpty(context.FilePath))
        {
            try
            {
                // This creates the parent folder of FilePath while AttemptNumber is below 3.
                // CreateDirectory does nothing if the folder exists, and any failure falls through
                // to Stop.
                var directory = Path.GetDirectoryName(context.FilePath);
                // GetDirectoryName returns null or empty for a root or a bare file name. In that
                // case nothing is created and the result is Stop.
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                    _logger.LogInformation("Created missing directory: {Directory}", directory);
                    
                    return Task.FromResult(ErrorHandlingResult.Retry(
                        TimeSpan.FromMilliseconds(100), 
                        "Created missing directory, retrying"));
                }
            }
            catch (Exception createEx)
            {
                _logger.LogError(createEx, "Failed to create missing directory");
            }
        }
        
        return Task.FromResult(ErrorHandlingResult.Stop("Could not create required directory", exception));
    }

    /// <summary>
    /// The operation name decides the outcome: an operation such as "ExportAttachment" or
    /// "processQueue" (case-insensitive match) gets Success and skips the file. Any other operation
    /// gets Stop.
    /// </summary>
    private Task<ErrorHandlingResult> HandleFileNotFoundError(FileNotFoundException exception, ErrorContext context)
    {
        _logger.LogWarning("File not found in operation {Operation}: {Message}", 
            context.Operation, exception.Message);
            
        // Für bestimmte Operationen kann das Überspringen sinnvoll sein
        if (context.Operation.Contains("export", StringComparison.OrdinalIgnoreCase) ||
            context.Operation.Contains("process", StringComparison.OrdinalIgnoreCase))
        {
            return Task.FromResult(ErrorHandlingResult.Success("File no longer exists, skipping operation"));
        }
        
        return Task.FromResult(ErrorHandlingResult.Stop("Required file not found", exception));
    }

    private Task<ErrorHandlingResult> HandleTimeoutError(TimeoutException exception, ErrorContext context)
    {
        _logger.LogWarning("Timeout in operation {Operation}: {Message}", 
            context.Operation, exception.Message);
            
        // Bei Timeouts: Länger warten und erneut versuchen
        if (context.AttemptNumber < 5)
        {
            // The delay grows linearly: AttemptNumber 1 waits 5 s and 4 waits 20 s. Attempt 0
            // retries with no delay. From 5 on the result is Stop.
            var extendedDelay = TimeSpan.FromSeconds(5 * context.AttemptNumber);
            return Task.FromResult(ErrorHandlingResult.Retry(extendedDelay, 
                "Operation timed out, retrying with increased timeout"));
        }
        
        return Task.FromResult(ErrorHandlingResult.Stop("Operation consistently timing out", exception));
    }

    /// <summary>
    /// Only messages containing "state" (any case) get up to three 2-second retries. Every other
    /// InvalidOperationException stops at once.
    /// </summary>
    private Task<ErrorHandlingResult> HandleInvalidOperationError(InvalidOperationException exception, ErrorContext context)
    {
        _logger.LogError("Invalid operation in {Operation}: {Message}", 
            context.Operation, exception.Message);
            
        // Analysiere den Grund für die ungültige Operation
        if (exception.Message.Contains("state", StringComparison.OrdinalIgnoreCase))
        {
            // Service-Status-Problem
            if (context.AttemptNumber < 3)
            {
                return Task.FromResult(ErrorHandlingResult.Retry(TimeSpan.FromSeconds(2), 
                    "State issue, retrying operation"));
            }
        }
        
        return Task.FromResult(ErrorHandlingResult.Stop("Invalid operation state", exception));
    }

    /// <summary>
    /// Returns Stop on the first attempt, whatever AttemptNumber is.
    /// </summary>
    private Task<ErrorHandlingResult> HandleSecurityError(SecurityException exception, ErrorContext context)
    {
        _logger.LogError("Security error in operation {Operation}: {Message}", 
            context.Operation, exception.Message);
            
        // Sicherheitsfehler sind normalerweise nicht wiederherstellbar
        return Task.FromResult(ErrorHandlingResult.Stop("Security violation - operation not permitted", exception));
    }

    /// <summary>
    /// Reached by IOException subclasses without their own handler, or by messages mentioning
    /// timeout or network. The delay is 500 ms times AttemptNumber: attempt 1 waits 500 ms, attempt
    /// 2 waits 1000 ms, and attempt 0 retries at once.
    /// </summary>
    private Task<ErrorHandlingResult> HandleTransientError(Exception exception, ErrorContext context)
    {
        // Für transiente Fehler: Retry mit wachsendem Delay
        if (context.AttemptNumber < 3)
        {
            var delay = TimeSpan.FromMilliseconds(500 * context.AttemptNumber);
            return Task.FromResult(ErrorHandlingResult.Retry(delay, "Transient error, retrying"));
        }
        
        return Task.FromResult(ErrorHandlingResult.Stop("Transient error persists", exception));
    }

    /// <summary>
    /// This handler has no attempt limit: each call returns a 10-second Retry, whatever
    /// AttemptNumber is.
    /// </summary>
    private Task<ErrorHandlingResult> HandleResourceExhaustionError(Exception exception, ErrorContext context)
    {
        _logger.LogWarning("Resource exhaustion detected: {Message}", exception.Message);
        
        // Bei Ressourcen-Problemen: Längere Pause und System-Cleanup
        GC.Collect();
        // Blocks the calling thread until finalizers have run, before the result is returned.
        GC.WaitForPendingFinalizers();
        
        return Task.FromResult(ErrorHandlingResult.Retry(TimeSpan.FromSeconds(10), 
            "Resource exhaustion, cleaned up and retrying"));
    }

    /// <summary>
    /// Returns Stop on the first attempt, without a retry.
    /// </summary>
    private Task<ErrorHandlingResult> HandleConfigurationError(Exception exception, ErrorContext context)
    {
        _logger.LogError("Configuration error in operation {Operation}: {Message}", 
            context.Operation, exception.Message);
            
        // Konfigurationsfehler erfordern manuelle Intervention
        return Task.FromResult(ErrorHandlingResult.Stop("Configuration error - check application settings", exception));
    }

    private Task<ErrorHandlingResult> HandlePermissionError(Exception exception, ErrorContext context)
    {
        _logger.LogError("Permission error in operation {Operation}: {Message}", 
            context.Operation, exception.Message);
            
        return Task.FromResult(ErrorHandlingResult.Stop("Permission denied - check user privileges", exception));
    }

    /// <summary>
    /// Restart carries no exception, so UpdateStatistics adds nothing to the per-type counts for
    /// these errors.
    /// </summary>
    private Task<ErrorHandlingResult> HandleCriticalError(Exception exception, ErrorContext context)
    {
        _logger.LogCritical("Critical system error in operation {Operation}: {Message}", 
            context.Operation, exception.Message);
            
        return Task.FromResult(ErrorHandlingResult.Restart("Critical error - service restart required"));
    }

    /// <summary>
    /// Allows a single 1-second retry for attempts below 2. After that the result is Stop with the
    /// exception attached.
    /// </summary>
    private Task<ErrorHandlingResult> HandleGenericError(Exception exception, ErrorContext context)
    {
        _logger.LogError("Unhandled error in operation {Operation}: {Message}", 
            context.Operation, exception.Message);
            
        // Standard-Behandlung für unbekannte Fehler
        if (context.AttemptNumber < 2)
        {
            return Task.FromResult(ErrorHandlingResult.Retry(TimeSpan.FromSeconds(1), "Generic error, attempting retry"));
        }
        
        return Task.FromResult(ErrorHandlingResult.Stop("Unhandled error", exception));
    }

    #endregion

    #region Fehler-Klassifizierung

    private bool IsTransientError(Exception exception)
    {
        // The message checks are case-insensitive, so an exception of any type whose text contains
        // "Timeout" or "NETWORK" counts as transient.
        return exception is IOException or TimeoutException ||
               exception.Message.Contains("timeout", StringComparison.OrdinalIgnoreCase) ||
               exception.Message.Contains("network", StringComparison.OrdinalIgnoreCase);
    }

    private bool IsResourceExhaustionError(Exception exception)
    {
        // A message containing "memory" or "space" anywhere, in any case, matches. This is checked
        // before the configuration, permission and critical tests.
        return exception is OutOfMemoryException ||
               exception.Message.Contains("memory", StringComparison.OrdinalIgnoreCase) ||
               exception.Message.Contains("space", StringComparison.OrdinalIgnoreCase);
    }

    private bool IsConfigurationError(Exception exception, ErrorContext context)
    {
        // The Operation check is ordinal and case-sensitive: "config" matches but "Config" does
        // not. The clause only matters for InvalidOperationException subclasses, since that exact
        // type has its own handler.
        return exception.Message.Contains("configuration", StringComparison.OrdinalIgnoreCase) ||
               exception.Message.Contains("setting", StringComparison.OrdinalIgnoreCase) ||
               (exception is InvalidOperationException && context.Operation.Contains("config"));
    }

    private bool IsPermissionError(Exception exception)
    {
        // The exact types UnauthorizedAccessException and SecurityException never get here,
        // because their handlers come first. This test catches their subclasses and keyword
        // messages.
        return exception is UnauthorizedAccessException or SecurityException ||
               exception.Message.Contains("permission", StringComparison.OrdinalIgnoreCase) ||
               exception.Message.Contains("access denied", StringComparison.OrdinalIgnoreCase);
    }

    private bool IsCriticalError(Exception exception)
    {
        // SystemException is a base class of most runtime exceptions, so this test matches nearly
        // every remaining built-in exception.
        return exception is SystemException or AccessViolationException ||
               exception.Message.Contains("critical", StringComparison.OrdinalIgnoreCase);
    }

    #endregion

    #region Statistik und Logging

    /// <summary>
    /// Enqueue and trim are separate steps; with concurrent callers the count can briefly exceed
    /// 1000 before the while loop brings it back down.
    /// </summary>
    private void RecordError(Exception exception, ErrorContext context)
    {
        var errorRecord = new ErrorRecord(exception, context, DateTime.UtcNow);
        _errorHistory.Enqueue(errorRecord);
        
        // Nur die letzten 1000 Fehler behalten
        while (_errorHistory.Count > 1000)
        {
            // Removes from the head of the queue, that is the oldest records, until 1000 remain.
            _errorHistory.TryDequeue(out _);
        }
    }

    private void UpdateStatistics(ErrorHandlingResult result)
    {
        lock (_statsLock)
        {
            _totalErrors++;
            _lastError = DateTime.UtcNow;
            
            // Retry, Success and Restart are counted as recovered if their CanContinue is true.
            // Anything else counts as fatal.
            if (result.CanContinue)
            {
                _recoveredErrors++;
            }
            else
            {
                _fatalErrors++;
            }
            
            // Exception-Type-Statistiken aktualisieren
            if (result.OriginalException != null)
            {
                // Counts only results that carry OriginalException, so types whose results attach
                // no exception do not appear in the most-common statistic.
                var exceptionType = result.OriginalException.GetType();
                _exceptionCounts[exceptionType] = _exceptionCounts.GetValueOrDefault(exceptionType, 0) + 1;
            }
        }
    }

    /// <summary>
    /// Returns null when no type has been counted. On a tie the type enumerated first wins, because
    /// only a strictly larger count replaces the current choice.
    /// </summary>
    private Type? GetMostCommonException()
    {
        lock(_statsLock)
        {
             Type? mostCommonType = null;
             int maxCount = 0;
             foreach (var pair in _exceptionCounts)
             {
                 if (pair.Value > maxCount)
                 {
                     maxCount = pair.Value;
                     mostCommonType = pair.Key;
                 }
             }
             return mostCommonType;
        }
    }

    #endregion
}

/// <summary>
/// One history entry; the UTC timestamp is set by RecordError at the moment the error is handled.
/// </summary>
internal record ErrorRecord(Exception Exception, ErrorContext Context, DateTime Timestamp);
