/*
 * Runs one export worker that repeatedly takes a job from a queue, applies licence limits to the
 * job's settings and paths, copies the attachments of one stored email into an export folder, and
 * mails a report of the outcome. Work drives the loop and wraps each job in the error handler with
 * up to three attempts. Inside that wrapper, CheckSettings and CheckJob adjust the job in place,
 * and then Export and ProcessExportResults run in that order. Export reads and appends a per-path
 * XML log through GetWrittenFiles and AddWrittenFile, so an attachment already sent to the same
 * folder within the configured number of days is skipped. A restart request is rethrown out of
 * Work, while other failures are logged and, if configured, mailed before the loop continues.
 */
using System.Net;
using System.Net.Mail;
using System.Runtime.Versioning;
using System.Text;
using AnhangExporter.Core;
using AnhangExporter.Core.ErrorHandling;
using AnhangExporter.Core.Serialization;
using AnhangExporter.Core.Tobit;
using Microsoft.Extensions.Options;
using Serilog;
using Serilog.Core;
using File = System.IO.File;
using Path = System.IO.Path;

namespace AnhangExporter.Service
{
    /// <summary>
    /// Marked Windows-only, so platform analyzers warn when the class is used from code not
    /// restricted to Windows.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class AnhangExporterWorker
    {
        /// <summary>
        /// Used twice per job: first to retry the whole job body, then, for exceptions that still
        /// escape, to decide through HandleErrorAsync whether the loop may go on.
        /// </summary>
        private readonly IErrorHandler _errorHandler;
        /// <summary>
        /// Other workers may read the same queue, so a job seen by TryPeek can be gone by the time
        /// Get runs.
        /// </summary>
        private MultiThreadQueue<AnhangExporterJob> _jobQueue { get; set; }
        /// <summary>
        /// Printed as [Worker: n] in the log lines so entries from different workers can be told
        /// apart.
        /// </summary>
        public int Identifier { get; private set; }
        private Logger _generalLogger { get; set; }
        /// <summary>
        /// Only tested at the top of each loop pass. It is not handed to Export or to the lock
        /// waits, so a job already started runs to its end before Work returns.
        /// </summary>
        public CancellationToken _cancellationToken { get; set; }
        /// <summary>
        /// Read through Value? with fallbacks (10 lock repetitions, 100 timeout, backlog logging
        /// off), so missing configuration values still let the worker run.
        /// </summary>
        private IOptions<ServiceConfig> _serviceOptions { get; set; }

        /// <summary>
        /// Erstellt einen neuen Worker zum abarbeiten des Exports
        /// </summary>
        /// <param name="id">Identfikationsnummer des Workers</param>
        /// <param name="jobs">Queue der zu bearbeitenden Jobs</param>
        /// <param name="generalLogger">Generelle Serilog Loggingp</param>
        /// <param name="cancellationToken">Cancellation Token um den Worker bei stoppen des Dienstes sauber zu beenden.</param>
        public AnhangExporterWorker(int id,
            IOptions<ServiceConfig> serviceOptions,
            MultiThreadQueue<AnhangExporterJob> jobs,
            Logger generalLogger,
            CancellationToken cancellationToken,
            IErrorHandler errorHandler)
        {
            _jobQueue = jobs;
            _generalLogger = generalLogger;
            Identifier = id;
            _cancellationToken = cancellationToken;
            _serviceOptions = serviceOptions;
            _errorHandler = errorHandler;
        }

        /// <summary>
        /// Hauptmethode zur Abarbeitung der Exportvorgänge
        /// </summary>
        /// <returns></returns>
        public async Task Work()
        {
            // Each pass handles at most one job and then sleeps 10 ms. The loop ends when
            // cancellation is requested or when a restart exception is thrown.
            while (!_cancellationToken.IsCancellationRequested)
            {
                //prüft ob erwünscht wird, dass der Service beendet wird
                try
                {
                    // If cancellation arrives between the loop test and this call, it is caught
                    // below and ends Work by returning normally rather than by propagating
                    // OperationCanceledException.
                    _cancellationToken.ThrowIfCancellationRequested();
                }
                catch (OperationCanceledException e)
                {
                    return;
                }

                //erhalet Job von Queue
                if (_jobQueue.TryPeek(out var _))
                {
                    //Die Vorgänge in den anderen Workern müssen hier beachtet werden, um Dubletten zu vermeiden
                    //Das der Export einer Datei ausreichend lange auch blockiert wird.
                    Thread.Sleep(100);

                    // Get, not TryPeek, removes the job from the queue. The null check below
                    // covers the case where no job comes back.
                    var job = _jobQueue.Get();
                    if (job is not null)
                    {
                        try
                        {
                            // The whole job body runs under the handler with up to three attempts.
                            // It is tagged with the TobitId and the import path so the handler's
                            // own reports name the job.
                            await _errorHandler.ExecuteWithHandlingAsync(
                                async () =>
                                {
                                    // A job without settings cannot be checked or mailed about, so
                                    // it is logged and dropped; returning here ends the lambda
                                    // normally.
                                    if (job.Settings is null)
                                    {
                                        _generalLogger.Error($"[Worker: {Identifier}] Job {job.TobitId} has no settings");
                                        return;
                                    }

                                    //Prüfen ob die Anhaltenden Einstellung zur Aktuellen Lizenz passen
                                    var settings = CheckSettings(_generalLogger, job.Settings);
                                    // CheckSettings changes job.Settings in place and returns that
                                    // same object, and CheckJob returns the same job. As a result,
                                    // settings, job.Settings and checkedJob all refer to the
                                    // adjusted data that Export and ProcessExportResults read.
                                    var checkedJob = CheckJob(job, settings);

                                    job.Log?.Information($"[Worker: {Identifier}] Prüfe {job.TobitId}");
                                    // An email without an index file yields an empty list, so
                                    // ProcessExportResults then sends nothing.
                                    var results = await Export(checkedJob, settings);
                                    job.Log?.Information($"[Worker: {Identifier}] Prüfung abgeschlossen {job.TobitId}");

                                    //Prüfen ob Email verschickt werden soll
                                    await ProcessExportResults(job, results);
                                }, operationName: $"ProcessJob-{job.TobitId}", filePath: job.Pfade?.Import, maxAttempts: 3);

                            // Logged only after the handler returned without throwing, so when
                            // ShowBacklog is on the queue size appears once per completed job.
                            if (_serviceOptions.Value?.ShowBacklog ?? false)
                            {
                                _generalLogger.Information($"Job Backlog: {_jobQueue.Count}");
                            }
                        }
                        catch (ServiceRestartRequiredException)
                        {
                            _generalLogger.Fatal($"[Worker: {Identifier}] Service restart required for job {job.TobitId}");
                            // Rethrown so the exception leaves Work and the loop stops. By this
                            // point the job has already been removed from the queue.
                            throw;
                        }
                        catch (OperationFailedException ex)
                        {
                            // Adds " | Ursache: Type: message" from the inner exception when one
                            // is set, so the log line names the underlying failure type as well.
                            _generalLogger.Error(ex, $"[Worker: {Identifier}] [TobitId: {job.TobitId}] [Import: {job.Pfade?.Import}] Operation nach Wiederholungen fehlgeschlagen: {ex.Message}" +
                                (ex.InnerException != null ? $" | Ursache: {ex.InnerException.GetType().Name}: {ex.InnerException.Message}" : string.Empty));

                            // job.Settings is non-null inside this branch, because a null makes
                            // the condition false. Mail still checks SendEmails before sending.
                            if (job.Settings?.MailOnError ?? false)
                            {
                                Mail(job.Settings, "AnhangExporter: Operation Failed", 
                                    $"Operation failed after multiple attempts.\r\nTobitId: {job.TobitId}\r\nImport: {job.Pfade?.Import}\r\nError: {ex.Message}");
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any other exception is passed to the handler together with the job's
                            // name and import path, and the handler's verdict decides what
                            // follows.
                            var context = new ErrorContext(
                                $"WorkerJob-{job.TobitId}",
                                FilePath: job.Pfade?.Import);
                            ErrorHandlingResult errorResult = await _errorHandler.HandleErrorAsync(ex, context);
                            _generalLogger.Error(ex, $"[Worker: {Identifier}] [TobitId: {job.TobitId}] [Import: {job.Pfade?.Import}] Unerwarteter Fehler: {ex.GetType().Name}: {ex.Message}");

                            // When CanContinue is true, the job is only logged and the loop moves
                            // on. Otherwise a RestartService recommendation ends Work, and any
                            // other recommendation leads to an error mail when MailOnError is set.
                            if (!errorResult.CanContinue)
                            {
                                if (errorResult.RecommendedAction == RecoveryAction.RestartService)
                                {
                                    // The original exception is kept as the inner exception so the
                                    // caller of Work can see the cause.
                                    throw new ServiceRestartRequiredException("Worker encountered unrecoverable error", ex);
                                }

                                if (job.Settings?.MailOnError ?? false)
                                {
                                    Mail(job.Settings, "AnhangExporter: Critical Error", 
                                        $"Critical error occurred.\r\nTobitId: {job.TobitId}\r\nImport: {job.Pfade?.Import}\r\nError: {ex.Message}\r\nRecommended Action: {errorResult.RecommendedAction}");
                                }
                            }
                        }
                    }
                }

                // Runs on every pass, including when the queue was empty, so an idle worker polls
                // about every 10 ms. Thread.Sleep blocks the thread rather than yielding it.
                Thread.Sleep(10);
            }
        }
        
        /// <summary>
        /// Prüft ob die Einstellungen im Licenzierungsrahmen liegen
        /// </summary>
        /// <param name="log">Logger</param>
        /// <param name="settings">Einstellungen</param>
        /// <returns></returns>
        private AnhangExporterSettings CheckSettings(Logger log, AnhangExporterSettings settings)
        {
            // Without a valid licence that includes PRO, extra export types, original names
            // and ZIP unpacking are switched off on the settings object itself.
            if (!(Program._manager?.HasFeature((int)Features.PRO) is true &&
                Program._manager?.IsValid is true))
            {
                // Only a list with more than one entry is cut down, and the first non-blank entry
                // is kept; for example [" ", ".pdf", ".docx"] becomes [".pdf"]. If every entry is
                // blank, the list stays as it is.
                if (settings.ExportFileTypes?.Count > 1)
                {
                    var e = settings.ExportFileTypes.Where(x => !string.IsNullOrWhiteSpace(x)).FirstOrDefault();
                    if (!string.IsNullOrWhiteSpace(e))
                    {
                        log.Error($"[Worker: {Identifier}] Es wird nur der erste Export Typ exportiert: {e}");
                        settings.ExportFileTypes = new List<string>() { e };
                    }
                }

                // These switches are changed on the job's settings object itself, so the later
                // checks in Export see them turned off.
                if (settings.OriginalNamen)
                {
                    log.Error($"[Worker: {Identifier}] Originalnamen dürfen nur in der PRO Version exportiert werden");
                    settings.OriginalNamen = false;
                }

                if (settings.UnpackZip)
                {
                    log.Error($"[Worker: {Identifier}] ZIP Dateien dürfen nur in der PRO Version entpackt werden");
                    settings.UnpackZip = false;
                }
            }

            // Returns the same instance it received, whether adjusted or not.
            return settings;
        }

        /// <summary>
        /// Prüft ob der Job im Licenzierungsrahmen liegt
        /// </summary>
        /// <param name="job">Export Job</param>
        /// <param name="settings">Einstellungen</param>
        /// <returns></returns>
        private AnhangExporterJob CheckJob(AnhangExporterJob job, AnhangExporterSettings settings)
        {
            // Repeats the licence test of CheckSettings. Without PRO and a valid licence, printing
            // is turned off and the printer name cleared on the job's paths.
            if (!(Program._manager?.HasFeature((int)Features.PRO) is true &&
                Program._manager?.IsValid is true)
                )
            {
                if (job.Pfade?.Print ?? false)
                {
                    job.Log?.Error($"[Worker: {Identifier}] Es kann kein Druck stattfinden, es ist keine gültige Lizenz aktiv.");
                    // Pfade is non-null here, because Print ?? false is true only when Pfade
                    // exists.
                    job.Pfade.Print = false;
                    job.Pfade.Printer = string.Empty;
                }
            }
            // Applied regardless of licence: the export folder becomes StandardExportPfad when
            // UseDefaultPath is set or the export path is blank. With no Pfade at all nothing is
            // set, and Export later reports the missing import path as a failure.
            if ((job.Pfade?.UseDefaultPath ?? false) || string.IsNullOrWhiteSpace(job.Pfade?.Export))
            {
                if (job.Pfade is not null)
                {
                    job.Pfade!.Export = settings.StandardExportPfad!;
                }
            }

            return job;
        }
        
        /// <summary>
        /// Verarbeitet die Export-Ergebnisse und versendet ggf. E-Mails
        /// </summary>
        private async Task ProcessExportResults(AnhangExporterJob job, List<ExportResult> results)
        {
            // E-Mail bei Erfolgreichem Export versenden
            var erfolgreich = results.Where(x => x.Success);
            // A job whose results mix successes and failures can send two mails, one listing only
            // the successes and one only the failures. Each mail needs its own MailOnSuccess or
            // MailOnError flag.
            if ((job.Settings?.MailOnSuccess ?? false) && erfolgreich.Any())
            {
                string betreff = "AnhangExporter: Erfolgreicher Export";
                StringBuilder inhalt = new StringBuilder();
                inhalt.AppendLine($"TobitId: {job.TobitId}, Import-Pfad: {job.Pfade?.Import}, Export-Pfad: {job.Pfade?.Export}");
                if (job.Pfade?.Print ?? false)
                {
                    inhalt.AppendLine($"Drucken: Ja, Drucker: {job.Pfade.Printer}");
                }
                else
                {
                    inhalt.AppendLine($"Drucken: Nein");
                }
                inhalt.AppendLine();
                inhalt.AppendLine("Ergebnis des Exports:");
                
                foreach (var r in erfolgreich)
                {
                    inhalt.AppendLine($"[ERFOLG] {r.Message}");
                }

                // Sending is wrapped with two attempts. Mail logs SMTP and address errors itself
                // instead of throwing them.
                await _errorHandler.ExecuteWithHandlingAsync(
                    () => { Mail(job.Settings, betreff, inhalt.ToString()); },
                    operationName: "SendSuccessEmail", maxAttempts: 2);
            }

            // E-Mail bei Export mit Fehlern versenden
            var fehlerhaft = results.Where(x => !x.Success);
            // Same layout as the success mail, with one [FEHLER] line per failed result.
            if ((job.Settings?.MailOnError ?? false) && fehlerhaft.Any())
            {
                string betreff = "AnhangExporter: Fehlerhafter Export";
                StringBuilder inhalt = new StringBuilder();
                inhalt.AppendLine($"TobitId: {job.TobitId}, Import-Pfad: {job.Pfade?.Import}, Export-Pfad: {job.Pfade?.Export}");
                if (job.Pfade?.Print ?? false)
                {
                    inhalt.AppendLine($"Drucken: Ja, Drucker: {job.Pfade.Printer}");
                }
                else
                {
                    inhalt.AppendLine($"Drucken: Nein");
                }
                inhalt.AppendLine();
                inhalt.AppendLine("Ergebnis des Exports:");
                
                foreach (var r in fehlerhaft)
                {
                    inhalt.AppendLine($"[FEHLER] {r.Message}");
                }

                await _errorHandler.ExecuteWithHandlingAsync(
                    () => { Mail(job.Settings, betreff, inhalt.ToString()); },
                    operationName: "SendErrorEmail", maxAttempts: 2);
            }
        }

        /// <summary>
        /// Returns the export log kept for this path set: one XML file named by GetLogName inside
        /// XmlDir. The folder and an empty file are created first so ReadFromFile finds a file even
        /// on the first export.
        /// </summary>
        private List<WrittenFile> GetWrittenFiles(AnhangExporterSettings settings, CheckPfad pfade)
        {
            string path = Path.Combine(settings.XmlDir, pfade.GetLogName() + ".xml");
            if (!Directory.Exists(settings.XmlDir))
                Directory.CreateDirectory(settings.XmlDir);
            if (!File.Exists(path))
                File.WriteAllText(path, string.Empty);

            return WrittenFile.ReadFromFile(path);
        }

        /// <summary>
        /// Builds the same file path as GetWrittenFiles, so entries written here are the ones read
        /// back for the duplicate test. The first tuple item from ListAppend is returned as the
        /// success flag.
        /// </summary>
        private bool AddWrittenFile(AnhangExporterSettings settings, CheckPfad pfade, WrittenFile file)
        {
            string path = Path.Combine(settings.XmlDir, pfade.GetLogName() + ".xml");
            if (!Directory.Exists(settings.XmlDir))
                Directory.CreateDirectory(settings.XmlDir);
            if (!File.Exists(path))
                File.WriteAllText(path, string.Empty);

            return XMLWriter.ListAppend(file, path).Item1;
        }

        /// <summary>
        /// Leitet die tatsächlichen Exportvorgänge ein
        /// </summary>
        /// <param name="job">Export Job</param>
        /// <param name="settings">Einstellungen</param>
        /// <returns>Liste der Export Ergebnisse</returns>
        private async Task<List<ExportResult>> Export(AnhangExporterJob job, AnhangExporterSettings settings)
        {
            //Prüft Arbeitsdaten des Auftrages
            List<ExportResult> results = new List<ExportResult>();
            // Problems found before the attachment loop end the export early. A missing import
            // path gives one failure result, a missing index file gives an empty list, and a
            // locked index file gives one failure result.
            if (job.Pfade?.Import is null)
            {
                results.Add(new ExportResult(false, $"{job.TobitId} Import-Pfad ist null"));
                return results;
            }

            // The index file sits in the import folder and is named after the TobitId. Its
            // presence is what marks the email as having attachments.
            string indexFile = Path.Combine(job.Pfade.Import, $"{job.TobitId}.$00");

            if (!File.Exists(indexFile))
            {
                job.Log?.Information($"[Worker: {this.Identifier}] [{job.TobitId}] Email enthält keine Anhänge");
                return results;
            }

            //Prüft ob die Index Datei gesperrt ist
            bool indexFileUnlocked = await FileExtension.LoopWait(
                    () => !FileExtension.IsFileLocked(indexFile),
                    repetitions: _serviceOptions.Value?.LockedRepetitions ?? 10, timemoutMs: _serviceOptions.Value?.LockedTimeout ?? 100)
                .ConfigureAwait(false);
            // The lock test uses LockedRepetitions and LockedTimeout, falling back to 10 and 100
            // when the options are absent. The attachment files get the same wait below.
            if (!indexFileUnlocked)
            {
                job.Log?.Error($"[Worker: {this.Identifier}] [{job.TobitId}] Email kann nicht exportiert werden, die Index Datei ({indexFile}) ist gesperrt!");
                results.Add(new ExportResult(false, $"{job.TobitId} Email kann nicht exportiert werden, die Index Datei ({indexFile}) ist gesperrt!"));
                return results;
            }

            //Prüft einzelne Anhänge
            DavidEmailFile email = new DavidEmailFile(job.TobitId, job.Pfade.Import, load: false);
            // The email object is created without loading, and only its attachment list is read,
            // using the same lock-wait settings.
            email.Attachements = await email.GetFileAttachments(repetitions: _serviceOptions.Value?.LockedRepetitions ?? 10, timeout: _serviceOptions.Value?.LockedTimeout ?? 100);

            // The type filter is a case-insensitive exact match against ExportFileTypes. When
            // Settings or the list is null, the negated null becomes false through ?? false, and
            // every attachment passes. A .zip missing from the list still passes when UnpackZip is
            // on, for example a list of [".pdf"] with a .zip attachment.
            foreach (var attachment in email.Attachements)
            {
                //Prüft ob der Anahngstyp exportiert werden soll.
                if (!job.Settings?.ExportFileTypes?
                        .Where(x => x.Equals(attachment.OriginalFileType, StringComparison.OrdinalIgnoreCase))?
                        .Any() ?? false)
                {
                    if (!((attachment.OriginalFileType?.Equals(".zip", StringComparison.OrdinalIgnoreCase) ?? false) &&
                        job.Settings!.UnpackZip))
                    {
                        job.Log?.Information($"[Worker: {this.Identifier}] [{job.TobitId}] [{attachment.AttachementIndex}] Dateityp {attachment.OriginalFileType} ist nicht in zu exportierender Liste: {string.Join(',', job.Settings?.ExportFileTypes ?? [])}");
                        continue;
                    }
                }

                //Wartet bis die Anhang Datei nicht mehr gesperrt ist
                bool attachmentUnlocked = await FileExtension.LoopWait(
                        () => !FileExtension.IsFileLocked(attachment.FileInfo?.FullName ?? ""),
                        repetitions: _serviceOptions.Value?.LockedRepetitions ?? 10, timemoutMs: _serviceOptions.Value?.LockedTimeout ?? 100)
                    .ConfigureAwait(false);
                // A locked attachment is reported as a failure and skipped, while the rest of the
                // email's attachments are still processed.
                if (!attachmentUnlocked)
                {
                    job.Log?.Error($"[Worker: {this.Identifier}] [{job.TobitId}] [{attachment.AttachementIndex}] Kann nicht exportiert werden, weil die Datei gesperrt ist!");
                    results.Add(new ExportResult(false, $"{job.TobitId} Email Anhang {attachment.AttachementIndex}({attachment.FileInfo?.FullName}) kann nicht exportiert werden, weil die Datei gesperrt ist!"));
                    continue;
                }

                //Prüft ob der Anhang schon exportiert wurde
                var writtenFiles = GetWrittenFiles(job.Settings!, job.Pfade ?? new CheckPfad());
                // The log is reread for every attachment, so entries added for earlier attachments
                // of this email count too. A ZeitraumZeitBeschränkung of 0 or less means no time
                // limit.
                bool unbegrenzt = settings.ZeitraumZeitBeschränkung <= 0;
                // A match needs the same stored file name and an export folder equal to the
                // entry's target folder, both compared ignoring case, plus an entry younger than
                // the limit. With a limit of 7 days, an entry from 3 days ago blocks the export,
                // but one from 10 days ago does not.
                var writtenFile = writtenFiles.Where(x =>
                        string.Equals(x.FileName, attachment.FileInfo?.Name, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(Path.GetDirectoryName(x.To), job.Pfade?.Export, StringComparison.OrdinalIgnoreCase) &&
                        (unbegrenzt || x.Date.AddDays(job.Settings!.ZeitraumZeitBeschränkung) > DateTime.Now)
                    ).ToList();
                if (writtenFile.Any())
                {
                    // When several entries match, the newest date is shown, formatted as
                    // dd.MM.yyyy.
                    string datum = writtenFile.OrderByDescending(x => x.Date).First().Date.ToString("dd.MM.yyyy");
                    string timeInfo = unbegrenzt ? "(Zeitbeschränkung: unbegrenzt)" : $"in den letzten {job.Settings!.ZeitraumZeitBeschränkung} Tagen";
                    job.Log?.Information($"[Worker: {this.Identifier}] [{job.TobitId}] [{attachment.AttachementIndex}] Der Anhang ({attachment.FileInfo?.FullName}) wurde nicht exportiert, da er {timeInfo} ({datum}) bereits exportiert wurde.");
                    continue;
                }

                // Collects the target paths for this one attachment; printing and the XML log
                // entries below work from this list.
                List<string> exportedFiles = new List<string>();

                //Entpackt .zip Dateien und exportiert einzeln
                if ((attachment.OriginalFileType?.Equals(".zip", StringComparison.OrdinalIgnoreCase) ?? false) && job.Settings!.UnpackZip)
                {
                    // ZIP contents are extracted to a fresh temp folder and copied on from there
                    // through CopyRecursive with the type list. The temp folder is removed in
                    // finally whether or not extraction worked.
                    string tempDir = FileErweiterung.CreateTempDir();
                    try
                    {
                        System.IO.Compression.ZipFile.ExtractToDirectory(attachment.FileInfo?.FullName ?? "", tempDir);

                        var extractedFiles = FileErweiterung.CopyRecursive(tempDir, job.Pfade?.Export ?? "", job.Settings!.ExportFileTypes);

                        foreach (var x in extractedFiles)
                        {
                            // Each target path is reported and recorded once, even if
                            // CopyRecursive returns it more than once.
                            if (!exportedFiles.Contains(x.Value))
                            {
                                job.Log?.Information($"[Worker: {this.Identifier}] [{job.TobitId}] [{attachment.AttachementIndex}] [ZIP] Anhang von \"{attachment.FileInfo?.FullName}\" nach \"{x.Value}\" exportiert.");
                                exportedFiles.Add(x.Value);
                                results.Add(new ExportResult(true, $"{job.TobitId} Email Zip Anhang {attachment.AttachementIndex}({attachment.FileInfo?.FullName}) wurde erfolgreich nach \"{x.Value}\" exportiert"));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure while unpacking or copying becomes one failure result for
                        // the whole ZIP. The loop still goes on to printing and logging whatever
                        // is already in exportedFiles.
                        job.Log?.Error($"[Worker: {this.Identifier}] [{job.TobitId}] [{attachment.AttachementIndex}] Fehler beim Entpacken der ZIP-Datei: {ex.Message}");
                        results.Add(new ExportResult(false, $"{job.TobitId} Email Zip Anhang {attachment.AttachementIndex}({attachment.FileInfo?.FullName}) konnte nicht entpackt werden: {ex.Message}"));
                    }
                    finally
                    {
                        Directory.Delete(tempDir, true);
                    }
                }
                else
                {
                    //Kopiert Anhang an neuen Ort
                    string newFile = Path.Combine(job.Pfade?.Export ?? "", Path.GetFileNameWithoutExtension(attachment.FileInfo?.FullName ?? "") + attachment.OriginalFileType);
                    // By default the target keeps the stored file's base name with the original
                    // extension; for example, a stored att7.tmp with type .pdf becomes att7.pdf in
                    // the export folder. OriginalNamen replaces that with the original name.
                    if (job.Settings.OriginalNamen)
                    {
                        // Path.GetFileName drops any folder part, so sub\report.pdf gives
                        // report.pdf. Blank, "." or ".." names fall back to the default target.
                        string originalName = Path.GetFileName(attachment.OriginalName ?? "");
                        if (!string.IsNullOrWhiteSpace(originalName) && originalName != "." && originalName != "..")
                        {
                            newFile = Path.Combine(job.Pfade?.Export ?? "", originalName);
                        }
                    }
                    // The name returned by Copy is used from here on rather than newFile, and the
                    // existence check below decides success.
                    string exportedFileName = FileErweiterung.Copy(attachment.FileInfo?.FullName ?? "", newFile);

                    if (!File.Exists(exportedFileName))
                    {
                        job.Log?.Error($"[Worker: {this.Identifier}] [{job.TobitId}] [{attachment.AttachementIndex}] Anhang \"{attachment.FileInfo?.FullName}\" wurde nicht nach \"{exportedFileName}\" kopiert - die Zieldatei existiert nicht.");
                        results.Add(new ExportResult(false, $"{job.TobitId} Email Anhang {attachment.AttachementIndex}({attachment.FileInfo?.FullName}) konnte nicht nach \"{exportedFileName}\" exportiert werden"));
                        continue;
                    }

                    job.Log?.Information($"[Worker: {this.Identifier}] [{job.TobitId}] [{attachment.AttachementIndex}] Anhang von \"{attachment.FileInfo?.FullName}\" nach \"{exportedFileName}\" exportiert.");
                    exportedFiles.Add(exportedFileName);
                    results.Add(new ExportResult(true, $"{job.TobitId} Email Anhang {attachment.AttachementIndex}({attachment.FileInfo?.FullName}) wurde erfolgreich nach \"{exportedFileName}\" exportiert"));
                }

                //Datei drucken
                foreach (var exportedFile in exportedFiles)
                {
                    // Only PDFs are printed: the lowered extension must contain pdf, so .PDF
                    // qualifies. Printing also needs Print, which CheckJob clears without a
                    // licence.
                    if ((job.Pfade?.Print ?? false) && Path.GetExtension(exportedFile).ToLower().Contains("pdf"))
                    {
                        job.Log?.Information($"[Worker: {this.Identifier}] [{job.TobitId}] [{attachment.AttachementIndex}] Drucke Datei \"{exportedFile}\"");
                        FileErweiterung.DateiDrucken(job.Pfade, exportedFile, job.Log);
                    }

                    var exportEntry = WrittenFile.FromDavidAttachement(attachment, exportedFile);
                    // job.Pfade cannot be null here, since Export returned early when Import was
                    // missing. A failed log write adds a failure result next to the copy's success
                    // result, so the same attachment can appear in both mails.
                    if (job.Pfade is not null && !AddWrittenFile(job.Settings!, job.Pfade, exportEntry))
                    {
                        job.Log?.Error($"[Worker: {this.Identifier}] [{job.TobitId}] [{attachment.AttachementIndex}] Konnte die Datei nicht als Exportiert in das XML Verzeichnis schreiben");
                        results.Add(new ExportResult(false, $"{job.TobitId} Email Anhang {attachment.AttachementIndex}({attachment.FileInfo?.FullName}) konnte nicht in der XML Export Datei hinterlegt werden!"));
                    }
                }
            }

            // Results hold only failures and successful copies; skipped types and earlier exports
            // add nothing.
            return results;
        }

        /// <summary>
        /// Versendet eine Email
        /// </summary>
        /// <param name="settings">App Einstellungen mit SMTP-Server Konfigurationen</param>
        /// <param name="betreff">Email Betreff</param>
        /// <param name="nachricht">Inhalt der Email</param>
        private void Mail(AnhangExporterSettings settings, string betreff, string nachricht)
        {
            // Nothing is sent unless SendEmails is set. The sender is FromEmail, or MailBenutzer
            // when FromEmail is blank; with neither, the failure to send is only logged.
            if (settings.SendEmails)
            {
                //Baut die Daten zusammen
                var from = !string.IsNullOrWhiteSpace(settings.FromEmail) ? settings.FromEmail : settings.MailBenutzer;
                string to = settings.MailEmpfänger;

                if (string.IsNullOrWhiteSpace(from))
                {
                    _generalLogger.Error("Es kann keine Email versendet werden: Es ist keine Absender-Adresse (FromEmail) konfiguriert.");
                    return;
                }

                try
                {
                    //Erstellt den Smtp Server und verschickt die Email
                    using (var client = new SmtpClient(settings.MailServer, settings.MailPort))
                    {
                        // The SMTP login uses MailBenutzer and MailPasswort even when FromEmail
                        // supplies a different sender.
                        client.Credentials = new NetworkCredential(settings.MailBenutzer, settings.MailPasswort);
                        client.EnableSsl = settings.UseSSL;

                        // The body is sent as HTML, so line breaks are turned into <br/> to keep
                        // the report lines apart.
                        using (var message = new MailMessage(from, to, betreff, nachricht.Replace(Environment.NewLine, "<br/>")))
                        {
                            message.IsBodyHtml = true;
                            client.Send(message);
                        }
                    }
                }
                catch (FormatException ex)
                {
                    // MailMessage raises FormatException for an address it cannot parse, so this
                    // case names both addresses in the log.
                    _generalLogger.Error(ex, $"Fehler beim senden einer Email: Absender (\"{from}\") oder Empfänger (\"{to}\") ist keine gültige E-Mail-Adresse.");
                }
                catch (Exception ex)
                {
                    // Any other failure is only logged, so send failures do not reach the caller.
                    _generalLogger.Error("Fehler beim senden einer Email. Fehler: {ex}", ex);
                }
            }
        }
    }
}
