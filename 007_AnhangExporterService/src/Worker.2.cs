using AnhangExporter.Core;
using Serilog;
using Serilog.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using AnhangExporter.Service.Licensing;
using System.Net.Mail;
using Microsoft.Extensions.Options;

namespace AnhangExporter.Service
{
    public class Worker : BackgroundService
    {
        private AnhangExporterSettings _settings;
        private readonly ILogger<Worker> _logger;
        private readonly IHostApplicationLifetime _hostApplicationLifetime;
        private readonly IOptions<ServiceConfig> _config;

        private CancellationToken _stoppingToken;

        private Logger Log { get; set; }
        private string _entryDir { get => Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location)); }
        private string logDir { get => Path.Combine(_entryDir, "logs"); }
        private static readonly int _licenseIntervalDays = 1;

        public CancellationTokenSource                                  CleanupThreadCancellationTokenSource { get; set; }
        public CancellationToken                                        CleanupThreadCancellationToken { get; set; }
        public Thread                                                   CleanupThread { get; set; }

        public CancellationTokenSource                                  LicenseThreadCancellationTokenSource { get; set; }
        public CancellationToken                                        LicenseThreadCancellationToken { get; set; }
        public Thread                                                   LicenseThread { get; set; }

        public List<FSWatcher>                                          SystemWatchers { get; set; } = new List<FSWatcher>();
        public MultiThreadQueue<AnhangExporterJob>                      JobQueue { get; set; } = new MultiThreadQueue<AnhangExporterJob>();
        public Dictionary<CancellationTokenSource, Task>                Workers { get; set; } = new Dictionary<CancellationTokenSource, Task>();
        public Dictionary<string, Logger>                               PfadLogger { get; set; } = new Dictionary<string, Logger>();

        public Worker(IOptions<ServiceConfig> config, IHostApplicationLifetime hostApplicationLifetime, ILogger<Worker> logger)
        {
            _config = config;
            _hostApplicationLifetime = hostApplicationLifetime;
            _logger = logger;
            this.Log = new LoggerConfiguration()
                         .WriteTo.Console()
                         .WriteTo.File(Path.Combine(logDir, "AnhangExporterLog.txt"))
                         .WriteTo.EventLog("AnhangExporer", manageEventSource: true)
                         .CreateLogger();
            CleanupThreadCancellationTokenSource = new CancellationTokenSource();
            CleanupThreadCancellationToken = this.CleanupThreadCancellationTokenSource.Token;
            LicenseThreadCancellationTokenSource = new CancellationTokenSource();
            LicenseThreadCancellationToken = this.LicenseThreadCancellationTokenSource.Token;
        }

        public override async Task StartAsync(CancellationToken cancellationToken)
        {
            this._stoppingToken = cancellationToken;
            await this.CheckLicenseAsync();
            Log.Information("AnhangExporter wird gestartet");

            if (!LoadSettings())
            {
                Log.Error("Einstellungen konnten nicht geladen werden. Service wird beendet.");
                await StopAsync(this._stoppingToken);
                return;
            }

            var pfade = this._settings.Pfade.GroupBy(x => x.Import).Select(g => g.First()).ToList();
            foreach (var pfad in pfade)
            {
                FSWatcher watcher;
                if (!PfadLogger.ContainsKey(pfad.Import))
                {
                    var path = Path.Combine(logDir, pfad.GetLogName(), "Import.log");
                    PfadLogger.Add(pfad.Import, new LoggerConfiguration()
                        .WriteTo.File(path, rollingInterval: RollingInterval.Day)
                        .WriteTo.Console()
                        .CreateLogger());
                }
                watcher = new FSWatcher(pfad.Import);
                watcher.FileCreated += (o, e) => this.Watcher_Created(o, e, pfad);
                this.SystemWatchers.Add(watcher);
            }

            this.LicenseThread = new Thread(async () => { await this.LicenseThreadStart(); });
            this.LicenseThread.IsBackground = true;
            this.LicenseThread.Start();

            this.Workers = this.SpawnWorkers(this._config.Value.WorkerCount);
            this.PrüfeLizenzFeatures();
            await base.StartAsync(cancellationToken);
        }

        private void StartCleanup()
        {
            if (_settings.Cleanup && Program._manager.HasFeature(AnhangExporter.Service.Licensing.KnownFeatures.Export) && Program._manager.IsValid() && this.CleanupThread == null)
            {
                Log.Information("Starte Cleanup Thread");
                this.CleanupThread = new Thread(CleanupThreadStart);
                this.CleanupThread.IsBackground = true;
                this.CleanupThread.Start();
            }
        }

        private void StopCleanup()
        {
            this.CleanupThreadCancellationTokenSource.Cancel();
            this.CleanupThread = null;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            await Task.WhenAll(this.Workers.Select(x => x.Value).ToArray());
        }

        public override Task StopAsync(CancellationToken cancellationToken)
        {
            Log.Information("AnhangExproter wird gestoppt!");
            this.StopAll();
            if (this._settings?.MailOnStop ?? false)
            {
                Mail(_settings, "AnhangExporter wurde gestoppt", $"Der AnhangExporter wurde soeben gestoppt.\r\nSollte das nicht korrekt sein, starten Sie den Dienst bitte neu und kontaktieren Sie ggf. die Ixnotor Deutschland GmbH");
            }
            this._hostApplicationLifetime.StopApplication();
            return base.StopAsync(cancellationToken);
        }

        private void StopAll()
        {
            foreach (var worker in this.Workers)
            {
                worker.Key.Cancel();
            }
            foreach (var file in this.SystemWatchers)
            {
                file.Stop();
            }
            this.StopCleanup();
            this.LicenseThreadCancellationTokenSource.Cancel();
        }

        private Dictionary<CancellationTokenSource, Task> SpawnWorkers(int count = 1)
        {
            Dictionary<CancellationTokenSource, Task> worker = new Dictionary<CancellationTokenSource, Task>();
            for (int i = 0; i < count; i++)
            {
                CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
                var awork = new AnhangExporterWorker(i + 1, this._config, JobQueue, this.Log, cancellationTokenSource.Token);
                var task = new Task(async () => await awork.Work());
                worker.Add(cancellationTokenSource, task);
                task.Start();
            }

            return worker;
        }

        private void Watcher_Created(object sender, FileSystemEventArgs e, CheckPfad pfad)
        {
            if (this.PfadLogger.ContainsKey(pfad.Import))
            {
                var job = AnhangExporterJob.FromFile(e.FullPath, pfad, this.PfadLogger[pfad.Import], this._settings);
                if (job != null)
                {
                    if (!(this.JobQueue.Any(x => x.Pfade.Import.Equals(job.Pfade.Import) && x.TobitId.Equals(job.TobitId))))
                    {
                        this.PfadLogger[pfad.Import].Information("Queueing: " + job.TobitId);
                        this.JobQueue.Enqueue(job);
                    }
                }
            }
        }
        protected bool LoadSettings()
        {
            var (success, settings, fehler) = AnhangExporterSettings.Load();
            if (!success)
            {
                Log.Error("Die Einstellungen konnten nicht geladen werden: " + fehler);
                return false;
            }
            _settings = settings;
            _settings.XmlDir = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "xml");
            _settings.LogDir = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "logs");
            var (success1, message) = AnhangExporterSettings.Save(_settings);
            if (!success1)
            {
                Log.Information("Konnte Xml und Log Verzeichnis nicht updaten: " + message);
                return false;
            }
            
            return true;
        }
        private void PrüfeLizenzFeatures()
        {
            if (!Program._manager.HasFeature(AnhangExporter.Service.Licensing.KnownFeatures.Export) || !Program._manager.IsValid())
            {
                this.StopCleanup();
                if (this.SystemWatchers.Count > 1)
                {
                    for (int i = 1; i < this.SystemWatchers.Count; i++)
                    {
                        var systemWatcher = this.SystemWatchers[i];
                        if (systemWatcher.IsRunning)
                        {
                            systemWatcher.Stop();
                        }
                    }
                }
                else if (this.SystemWatchers.Count > 0)
                {
                    var systemWatcher = this.SystemWatchers[0];
                    if (!systemWatcher.IsRunning)
                    {
                        systemWatcher.Start();
                    }
                }
                else
                {
                    this.Log.Information("Keine FSWatcher in der Liste.");
                }
            }
            else
            {
                this.StartCleanup();
                for (int i = 0; i < this.SystemWatchers.Count; i++)
                {
                    var fsWatcher = this.SystemWatchers[i];
                    if (!fsWatcher.IsRunning)
                    {
                        fsWatcher.Start();
                    }
                }
            }
        }
        private async Task<bool> CheckLicenseAsync()
        {
            try
            {
                await Program._manager.ValidateAsync(false, null);
            }
            catch (Exception)
            {
                return false;
            }
            if (!Program._manager.HasFeature(AnhangExporter.Service.Licensing.KnownFeatures.Export) || !Program._manager.IsValid())
            {
                Log.Information("Kostenlose Lizenz: Der AnhangExporter steht nur mit dem kostenlosen Umfang zur Verfügung - keine ZIP, kein Druck, nur 1 Ordner");
                return false;
            }
            Log.Information("Es ist eine gültige PRO Lizenz aktiviert!");
            return true;
        }

        private void CleanupThreadStart()
        {
            Log.Information($"Bereinigung Einstellungen Interval: {_settings.CleanupInterval} - Größe ({_settings.SizeCleanup}): {_settings.CleanupSize} | Zeit ({_settings.TimeCleanup}): {_settings.CleanupTime} | Typ ({_settings.TypeCleanup}): {string.Join(",", _settings.CleanupTypes)}");
            while (!this.CleanupThreadCancellationToken.IsCancellationRequested)
            {
                try
                {
                    this.CleanupThreadCancellationToken.ThrowIfCancellationRequested();
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                this.Log.Information("Bereinige...");
                if (_settings.SizeCleanup)
                    SizeCleanup();
                if (_settings.TimeCleanup)
                    TimeCleanup();
                if (_settings.TypeCleanup)
                    TypeCleanup();
                this.Log.Information("Bereinigung fertig!");
                if (this.CleanupThreadCancellationToken.WaitHandle.WaitOne(_settings.CleanupInterval * 60 * 1000))
                    break;
            }
            this.Log.Information("Cleanup Thread wird beendet");
        }


        private void TypeCleanup()
        {
            foreach (var pfad in _settings.Pfade)
            {
                string exportPfad = string.IsNullOrWhiteSpace(pfad.Export) ? _settings.StandardExportPfad : pfad.Export;
                Logger logger = null;
                if (this.PfadLogger.ContainsKey(pfad.Import))
                {
                    logger = this.PfadLogger[pfad.Import];
                }
                else
                {
                    this.PfadLogger.Add(pfad.Import, new LoggerConfiguration()
                        .WriteTo.Console()
                        .WriteTo.File(Path.Combine(logDir, pfad.GetLogName(), "Import.log"), rollingInterval: RollingInterval.Day)
                        .CreateLogger());
                    logger = this.PfadLogger[pfad.Import];
                }

                var datein = Directory.GetFiles(exportPfad).ToList();
                foreach (var datei in datein)
                {
                    var fi = new FileInfo(datei);
                    var ext = fi.Extension;
                    foreach (var extension in _settings.CleanupTypes)
                    {
                        if (!File.Exists(datei)) { break; }
                        if (!ext.Contains(extension)) { continue; }
                        try
                        {
                            File.Delete(datei);
                            logger.Information($"[CleanupType] Die Datei \"{datei}\" wurde erfolgreich gelöscht. Die Datei Erweiterung war: {ext} die gefundene Erweiterung vom User war: {extension}");
                            break;
                        }
                        catch (Exception e)
                        {
                            logger.Error(e, $"[CleanupType] Fehler beim löschend er Datei \"{datei}\"");
                            break;
                        }
                    }
                }
            }
        }

        private void TimeCleanup()
        {
            foreach (var pfad in _settings.Pfade)
            {
                string exportPfad = string.IsNullOrWhiteSpace(pfad.Export) ? _settings.StandardExportPfad : pfad.Export;
                Logger logger = null;
                if (this.PfadLogger.ContainsKey(pfad.Import))
                {
                    logger = this.PfadLogger[pfad.Import];
                }
                else
                {
                    this.PfadLogger.Add(pfad.Import, new LoggerConfiguration()
                        .WriteTo.Console()
                        .WriteTo.File(Path.Combine(logDir, pfad.GetLogName(), "Import.log"), rollingInterval: RollingInterval.Day)
                        .CreateLogger());
                    logger = this.PfadLogger[pfad.Import];
                }

                var datein = Directory.GetFiles(exportPfad).ToList();
                foreach (var datei in datein)
                {
                    var fi = new FileInfo(datei);
                    DateTime dt = fi.CreationTime.AddMinutes(_settings.CleanupTime);
                    if (DateTime.Now >= dt && File.Exists(datei))
                    {
                        try
                        {
                            File.Delete(datei);
                            logger.Information($"[CleanupTime] Die Datei \"{datei}\" wurde erfolgreich gelöscht. Die Datei wurde am {fi.CreationTime.ToString()} erstellt");
                        }
                        catch (Exception e)
                        {
                            logger.Error(e, $"[CleanupTime] Fehler beim löschend er Datei \"{datei}\"");
                        }
                    }
                }
            }
        }
        private void SizeCleanup()
        {
            foreach (var pfad in _settings.Pfade)
            {
                string exportPfad = string.IsNullOrWhiteSpace(pfad.Export) ? _settings.StandardExportPfad : pfad.Export;
                Logger logger = null;
                if (this.PfadLogger.ContainsKey(pfad.Import))
                {
                    logger = this.PfadLogger[pfad.Import];
                }
                else
                {
                    this.PfadLogger.Add(pfad.Import, new LoggerConfiguration()
                        .WriteTo.Console()
                        .WriteTo.File(Path.Combine(logDir, pfad.GetLogName(), "Import.log"), rollingInterval: RollingInterval.Day)
                        .CreateLogger());
                    logger = this.PfadLogger[pfad.Import];
                }

                var datein = Directory.GetFiles(exportPfad).ToList();
                foreach (var datei in datein)
                {
                    var fi = new FileInfo(datei);
                    double kb = fi.Length / 1024d;
                    if (kb <= _settings.CleanupSize && File.Exists(datei))
                    {
                        try
                        {
                            File.Delete(datei);
                            logger.Information($"[CleanupSize] Die Datei \"{datei}\" wurde erfolgreich gelöscht. Die Größe war {fi.Length}");
                        }
                        catch (Exception e)
                        {
                            logger.Error(e, $"[CleanupSize] Fehler beim löschend er Datei \"{datei}\"");
                        }
                    }
                }
            }
        }

        private async Task LicenseThreadStart()
        {
            while (!this.LicenseThreadCancellationToken.IsCancellationRequested)
            {
                this.Log.Information("Lizenz wird geprüft...");
                try
                {
                    this.LicenseThreadCancellationToken.ThrowIfCancellationRequested();
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                await this.CheckLicenseAsync();
                this.PrüfeLizenzFeatures();
                this.Log.Information("Lizenz Prüfung erfolgreich abgeschlossen!");
                if (this.LicenseThreadCancellationToken.WaitHandle.WaitOne(_licenseIntervalDays * 24 * 60 * 60 * 1000))
                    break;
            }
        }

        private void Mail(AnhangExporterSettings settings, string betreff, string nachricht)
        {
            if (settings.SendEmails)
            {
                try
                {
                    using (var smtp = new SmtpClient(settings.MailServer, settings.MailPort))
                    {
                        smtp.Credentials = new System.Net.NetworkCredential(settings.MailBenutzer, settings.MailPasswort);
                        smtp.EnableSsl = settings.UseSSL;
                        var mail = new MailMessage(settings.MailBenutzer, settings.MailEmpfänger, betreff, nachricht.Replace("\r\n", "<br/>"));
                        mail.IsBodyHtml = true;
                        smtp.Send(mail);
                    }
                }
                catch (Exception e)
                {
                    this.Log.Error("Fehler beim senden einer Email. Fehler: {ex}", e);
                }
            }
        }
    }
}
