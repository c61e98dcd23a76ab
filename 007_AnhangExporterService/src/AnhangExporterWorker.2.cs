using AnhangExporter.Core;
using AnhangExporter.Core.Serialization;
using AnhangExporter.Core.Tobit;
using Microsoft.Win32;
using Serilog.Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Mail;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Primitives;
using Microsoft.Extensions.Options;

namespace AnhangExporter.Service
{
    public class AnhangExporterWorker
    {
        /// <summary>
        /// Die Aufzuarbeitenden Jobs
        /// </summary>
        private MultiThreadQueue<AnhangExporterJob> _jobQueue { get; set; }
        /// <summary>
        /// Identifiziert den Worker
        /// </summary>
        public int Identifier { get; private set; }
        /// <summary>
        /// Der Logger des Workers
        /// </summary>
        private Logger _generalLogger { get; set; }
        /// <summary>
        /// Cancellation Token
        /// </summary>
        public CancellationToken _cancellationToken { get; set; }

        private IOptions<ServiceConfig> _serviceOptions { get; set; }
        public AnhangExporterWorker(int id, IOptions<ServiceConfig> serviceOptions, MultiThreadQueue<AnhangExporterJob> jobs, Logger generalLogger, CancellationToken cancellationToken) 
        {
            _jobQueue = jobs;
            _generalLogger = generalLogger;
            Identifier = id;
            _cancellationToken = cancellationToken;
            _serviceOptions = serviceOptions;
        }

        /// <summary>
        /// Startet den Arbeitsgang eines worker
        /// </summary>
        /// <returns></returns>
        public async Task Work()
        {
            while (!_cancellationToken.IsCancellationRequested)
            {
                try
                {
                    _cancellationToken.ThrowIfCancellationRequested();
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                if (_jobQueue.TryPeek(out _))
                {
                    Thread.Sleep(100);
                    var job = _jobQueue.Get();
                    if (job != null)
                    {
                        try
                        {
                            var settings = CheckSettings(_generalLogger, job.Settings);
                            var editedJob = CheckJob(job, settings);

                            job.Log.Information($"[Worker: {Identifier}] Prüfe {job.TobitId}");
                            var result = await Export(editedJob, settings);
                            job.Log.Information($"[Worker: {Identifier}] Prüfung abgeschlossen {job.TobitId}");
                            if (_serviceOptions.Value.ShowBacklog)
                            {
                                _generalLogger.Information($"Job Backlog: {_jobQueue.Count}");
                            }

                            var export_ergebnis = result.Where(x => x.Success);

                            if (job.Settings.MailOnSuccess && export_ergebnis.Any())
                            {
                                var betreff = $"AnhangExporter: Erfolgreicher Export";
                                var nachricht = new StringBuilder();
                                nachricht.AppendLine($"TobitId: {job.TobitId}, Import-Pfad: {job.Pfade.Import}, Export-Pfad: {job.Pfade.Export}");
                                if (job.Pfade.Print)
                                    nachricht.AppendLine($"Drucken: Ja, Drucker: {job.Pfade.Printer}");
                                else
                                    nachricht.AppendLine($"Drucken: Nein");
                                nachricht.AppendLine();
                                nachricht.AppendLine("Ergebnis des Exports:");
                                foreach (var item in export_ergebnis)
                                {
                                    nachricht.AppendLine($"[ERFOLG] {item.Message}");
                                }
                                Mail(job.Settings, betreff, nachricht.ToString());
                            }

                            var fehlerhafte_exporte = result.Where(x => !x.Success);

                            if (job.Settings.MailOnError && fehlerhafte_exporte.Any())
                            {

                                var betreff = $"AnhangExporter: Fehlerhafter Export";
                                var nachricht = new StringBuilder();
                                nachricht.AppendLine($"TobitId: {job.TobitId}, Import-Pfad: {job.Pfade.Import}, Export-Pfad: {job.Pfade.Export}");
                                if (job.Pfade.Print)
                                    nachricht.AppendLine($"Drucken: Ja, Drucker: {job.Pfade.Printer}");
                                else
                                    nachricht.AppendLine($"Drucken: Nein");
                                nachricht.AppendLine();
                                nachricht.AppendLine("Ergebnis des Exports:");
                                foreach (var item in fehlerhafte_exporte)
                                {
                                    nachricht.AppendLine($"[ERFOLG] {item.Message}");
                                }
                                Mail(job.Settings, betreff, nachricht.ToString());

                            }
                        }
                        catch (Exception ex)
                        {
                            _generalLogger.Error($"[Worker: {Identifier}] [TobitId: {job.TobitId}] [Import: {job.Pfade.Import}] Hat einen Fehler erhalten: {{ex}}", ex);
                            if (job.Settings.MailOnError)
                            {
                                Mail(job.Settings, $"Fehler im AnhangExporter", $"Es ist ein Fehler im AnhangExporter aufgetreten.\r\nTobitId: {job.TobitId}\r\nImport: {job.Pfade.Import}");
                            }
                        }
                    }
                }
                Thread.Sleep(10);

            }
        }

        private AnhangExporterSettings CheckSettings(Logger log, AnhangExporterSettings settings)
        {
            if (!Program._manager.HasFeature(4) || !Program._manager.IsValid())
            {
                if (settings.ExportFileTypes.Count > 1)
                {
                    var export_datentyp = settings.ExportFileTypes.Where(x => !string.IsNullOrWhiteSpace(x)).FirstOrDefault();
                    if (!string.IsNullOrWhiteSpace(export_datentyp))
                    {
                        log.Error($"[Worker: {Identifier}] Es wird nur der erste Export Typ exportiert: {export_datentyp}");
                        settings.ExportFileTypes = new List<string>() { export_datentyp };
                    }
                }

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
            return settings;
        }
        private AnhangExporterJob CheckJob(AnhangExporterJob job, AnhangExporterSettings settings)
        {
            if (!Program._manager.HasFeature(4) || !Program._manager.IsValid())
            {
                if (job.Pfade.Print)
                {
                    job.Log.Error($"[Worker: {Identifier}] Es kann kein Druck stattfinden, es ist keine gültige Lizenz aktiv.");
                    job.Pfade.Print = false;
                    job.Pfade.Printer = string.Empty;
                }
            }

            if (job.Pfade.UseDefaultPath || string.IsNullOrWhiteSpace(job.Pfade.Export))
            {
                job.Pfade.Export = settings.StandardExportPfad;
            }
            
            return job;
        }
        private List<WrittenFile> GetWrittenFiles(AnhangExporterSettings settings, CheckPfad pfade)
        {
            string xml_file = Path.Combine(settings.XmlDir, $"{pfade.GetLogName()}.xml");
            if (!Directory.Exists(settings.XmlDir))
                Directory.CreateDirectory(settings.XmlDir);
            if (!File.Exists(xml_file))
                File.WriteAllText(xml_file, string.Empty);
            return WrittenFile.ReadFromFile(xml_file);
        }
        private bool AddWrittenFile(AnhangExporterSettings settings, CheckPfad pfade, WrittenFile file)
        {
            string xml_file = Path.Combine(settings.XmlDir, $"{pfade.GetLogName()}.xml");
            if (!Directory.Exists(settings.XmlDir))
                Directory.CreateDirectory(settings.XmlDir);
            if (!File.Exists(xml_file))
                File.WriteAllText(xml_file, string.Empty);
            return XMLWriter.ListAppend(file, xml_file).Item1;
        }
        private async Task<List<ExportResult>> Export(AnhangExporterJob job, AnhangExporterSettings settings)
        {
            var exportResults = new List<ExportResult>();
            var indexFile = Path.Combine(job.Pfade.Import, job.TobitId + ".$00");

            if (!File.Exists(indexFile))
            {
                job.Log.Information($"[Worker: {Identifier}] [{job.TobitId}] Email enthält keine Anhänge");
                return exportResults;
            }

            var index_check = await FileExtension
                .LoopWait(() => !FileExtension.IsFileLocked(indexFile), _serviceOptions.Value.LockedRepetitions, _serviceOptions.Value.LockedTimeout)
                .ConfigureAwait(false);
            if (!index_check)
            {
                job.Log.Error($"[Worker: {Identifier}] [{job.TobitId}] Email kann nicht exportiert werden, die Index Datei ({indexFile}) ist gesperrt!");
                exportResults.Add(new ExportResult(false, job.TobitId + " Email kann nicht exportiert werden, die Index Datei (" + indexFile + ") ist gesperrt!"));
                return exportResults;
            }

            var email = new DavidEmailFile(job.TobitId, job.Pfade.Import, false);
            email.Attachements = await email.GetFileAttachments(_serviceOptions.Value.LockedRepetitions, _serviceOptions.Value.LockedTimeout);

            foreach (var attachment in email.Attachements)
            {
                if (!settings.ExportFileTypes.Where(x => x.Equals(attachment.OriginalFileType, StringComparison.OrdinalIgnoreCase)).Any())
                {
                    if (!(attachment.OriginalFileType.Equals(".zip", StringComparison.OrdinalIgnoreCase) && settings.UnpackZip))
                    {
                        job.Log.Information($"[Worker: {Identifier}] [{job.TobitId}] [{attachment.AttachementIndex}] Dateityp {attachment.OriginalFileType} ist nicht in zu exportierender Liste: {String.Join(',', settings.ExportFileTypes)}");
                        continue;
                    }
                }
                var attachment_check = await FileExtension
                    .LoopWait(() => !FileExtension.IsFileLocked(attachment.FileInfo.FullName), _serviceOptions.Value.LockedRepetitions, _serviceOptions.Value.LockedTimeout)
                    .ConfigureAwait(false);
                if (!attachment_check)
                {
                    job.Log.Error($"[Worker: {Identifier}] [{job.TobitId}] [{attachment.AttachementIndex}] Kann nicht exportiert werden, weil die Datei gesperrt ist!");
                    exportResults.Add(new ExportResult(false, $"{job.TobitId} Email Anhang {attachment.AttachementIndex}({attachment.FileInfo.FullName}) kann nicht exportiert werden, weil die Datei gesperrt ist!"));
                    continue;
                }

                //Pruefen ob das File vor kurzem schon exportiert wurde!
                var writtenFiles = GetWrittenFiles(settings, job.Pfade);

                var vorhandeneExporte = writtenFiles.Where(x => x.FileName.Equals(attachment.FileInfo.Name) && x.Date.AddDays(settings.ZeitraumZeitBeschränkung) > DateTime.Now).ToList();
                if (vorhandeneExporte.Any())
                {
                    job.Log.Information($"[Worker: {Identifier}] [{job.TobitId}] [{attachment.AttachementIndex}] Der Anhang ({attachment.FileInfo.FullName}) wurde nicht exportiert, da er in den letzten {settings.ZeitraumZeitBeschränkung} Tagen ({vorhandeneExporte.OrderByDescending(x => x.Date).First().Date.ToString("dd.MM.yyyy")}) bereits exportiert wurde.");
                    continue;
                }

                var exportDateien = new List<string>();

                if (attachment.OriginalFileType.Equals(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    var tempPath = FileErweiterung.CreateTempDir();
                    try
                    {
                        ZipFile.ExtractToDirectory(attachment.FileInfo.FullName, tempPath);
                        var copies = FileErweiterung.CopyRecursive(tempPath, job.Pfade.Export, settings.ExportFileTypes);
                        foreach (var copy in copies)
                        {
                            if (!exportDateien.Contains(copy.Value))
                            {
                                job.Log.Information($"[Worker: {Identifier}] [{job.TobitId}] [{attachment.AttachementIndex}] [ZIP] Anhang von \"{attachment.FileInfo.FullName}\" nach \"{copy.Value}\" exportiert.");
                                exportDateien.Add(copy.Value);
                                exportResults.Add(new ExportResult(true, $"{job.TobitId} Email Zip Anhang {attachment.AttachementIndex}({attachment.FileInfo.FullName}) wurde erfolgreich nach \"{copy.Value}\" exportiert"));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        job.Log.Error($"[Worker: {Identifier}] [{job.TobitId}] [{attachment.AttachementIndex}] Fehler beim Entpacken der ZIP-Datei: {ex.Message}");
                        exportResults.Add(new ExportResult(false, $"{job.TobitId} Email Zip Anhang {attachment.AttachementIndex}({attachment.FileInfo.FullName}) konnte nicht entpackt werden: {ex.Message}"));
                    }
                    finally
                    {
                        Directory.Delete(tempPath, true);
                    }
                }
                else
                {
                    var newExportName = Path.Combine(job.Pfade.Export, Path.GetFileNameWithoutExtension(attachment.FileInfo.FullName) + attachment.OriginalFileType);
                    if (settings.OriginalNamen)
                    {
                        var originalName = Path.GetFileName(attachment.OriginalName ?? string.Empty);
                        if (!string.IsNullOrWhiteSpace(originalName) && originalName != "." && originalName != "..")
                        {
                            newExportName = Path.Combine(job.Pfade.Export, originalName);
                        }
                    }

                    job.Log.Information($"[Worker: {Identifier}] [{job.TobitId}] [{attachment.AttachementIndex}] Anhang von \"{attachment.FileInfo.FullName}\" nach \"{newExportName}\" exportiert.");

                    var copy_result = FileErweiterung.Copy(attachment.FileInfo.FullName, newExportName);
                    exportDateien.Add(copy_result);
                    exportResults.Add(new ExportResult(true, $"{job.TobitId} Email Anhang {attachment.AttachementIndex}({attachment.FileInfo.FullName}) wurde erfolgreich nach \"{copy_result}\" exportiert"));
                }

                foreach (var exportDatei in exportDateien)
                {
                    if (job.Pfade.Print && Path.GetExtension(exportDatei).ToLower().Contains("pdf"))
                    {
                        job.Log.Information($"[Worker: {Identifier}] [{job.TobitId}] [{attachment.AttachementIndex}] Drucke Datei \"{exportDatei}\"");
                        FileErweiterung.DateiDrucken(job.Pfade, exportDatei, job.Log);
                    }

                    var file_added = WrittenFile.FromDavidAttachement(attachment, exportDatei);
                    if (!AddWrittenFile(settings, job.Pfade, file_added))
                    {
                        job.Log.Error($"[Worker: {Identifier}] [{job.TobitId}] [{attachment.AttachementIndex}] Konnte die Datei nicht als Exportiert in das XML Verzeichnis schreiben");
                        exportResults.Add(new ExportResult(false, $"{job.TobitId} Email Anhang {attachment.AttachementIndex}({attachment.FileInfo.FullName}) konnte nicht in der XML Export Datei hinterlegt werden!"));
                    }
                }
            }
            return exportResults;
        }

        private void Mail(AnhangExporterSettings settings, string betreff, string nachricht)
        {
            if (settings.SendEmails)
            {
                try
                {
                    using (var client = new SmtpClient(settings.MailServer, settings.MailPort))
                    {
                        client.Credentials = new NetworkCredential(settings.MailBenutzer, settings.MailPasswort);
                        client.EnableSsl = settings.UseSSL;
                        var mailMessage = new MailMessage(settings.MailBenutzer, settings.MailEmpfänger, betreff, nachricht.Replace("\r\n", "<br/>"));
                        mailMessage.IsBodyHtml = true;
                        client.Send(mailMessage);
                    }
                }
                catch (Exception ex)
                {
                    _generalLogger.Error("Fehler beim senden einer Email. Fehler: {ex}", ex);
                }
            }
        }
    }
    public class ExportResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public ExportResult(bool success, string message)
        {
            Success = success;
            Message = message;
        }
    }
}
