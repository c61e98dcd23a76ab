/*
 * Runs the exporter as a Windows background service. Startup validation comes first. Then a
 * background initialization checks the license, loads settings (registry, then a local
 * settings.json, then built-in defaults) and creates one FSWatcher per configured path. Each
 * watcher's FileCreated event becomes a job on the shared JobQueue, which a configurable number of
 * AnhangExporterWorker tasks drain. Separate background threads recheck the license daily,
 * periodically clean the export folders and keep an external print process running, and
 * PruefeLizenzFeatures turns the current license state into running watchers and cleanup after
 * init and after every license check. StopAsync cancels all of this through the token sources
 * created in the constructor.
 */
using System.Reflection;
using AnhangExporter.Core;
using AnhangExporter.Core.ErrorHandling;
using License.Library;
using Microsoft.Win32;
using Serilog;
using System.Collections.Concurrent;
using System.Net.Mail;
using System.Runtime.Versioning;
using System.Text.Json;

namespace AnhangExporter.Service
{
    /// <summary>
    /// Marks the class as Windows-only, matching its use of the registry, the event log sink and
    /// Windows process start, so platform analyzers accept those calls.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class Worker : Microsoft.Extensions.Hosting.BackgroundService
    {
        /// <summary>
        /// Days between license rounds in LicenseThreadStart. The wait is computed in int
        /// milliseconds: 1 gives 1*24*60*60*1000 = 86,400,000 ms. The product stays within int only
        /// up to 24 days (2,073,600,000 ms); 25 days would exceed int.MaxValue.
        /// </summary>
        private static int _licenseIntervalDays = 1;
        /// <summary>
        /// Assigned by LoadSettings during initialization and read by the watcher handler, the
        /// cleanup routines, the print-service code and the stop mail. StopAsync uses a
        /// null-conditional check because it can run before LoadSettings has assigned it.
        /// </summary>
        private AnhangExporterSettings _settings = null!;
        private CancellationToken _stoppingToken;
        /// <summary>
        /// Background initialization started in StartAsync and awaited first in ExecuteAsync. It
        /// starts as a completed task so that awaiting it does not block when no initialization was
        /// scheduled.
        /// </summary>
        private Task _initialization = Task.CompletedTask;

        #region Params

        #region Sys

        private readonly Microsoft.Extensions.Logging.ILogger<Worker> _logger;

        /// <summary>
        /// Used to shut the whole host down when validation, settings loading or initialization
        /// fails, and again at the end of StopAsync.
        /// </summary>
        private readonly Microsoft.Extensions.Hosting.IHostApplicationLifetime _hostApplicationLifetime;
		
        /// <summary>
        /// Supplies WorkerCount for SpawnWorkers and WatcherPollIntervalMs for each FSWatcher. It
        /// is also handed on unchanged to every AnhangExporterWorker.
        /// </summary>
        private readonly Microsoft.Extensions.Options.IOptions<ServiceConfig> _config;

        #endregion
		
        #region ErrorHandling
        
        /// <summary>
        /// Not used directly in this class. It is passed through to each AnhangExporterWorker
        /// created in SpawnWorkers.
        /// </summary>
        private readonly IErrorHandler _errorHandler;
        
        #endregion

        #region Logging
        /// <summary>
        /// Service-wide Serilog logger built in the constructor. Per-path messages go to the
        /// loggers in PfadLogger instead.
        /// </summary>
        private Serilog.Core.Logger Log { get; set; } = null!;

        /// <summary>
        /// Folder of the entry assembly, falling back to the AppDomain base directory when Location
        /// is null or has no parent folder. Logs, settings.json, the old xml folder and the default
        /// import/export folders are all placed relative to it.
        /// </summary>
        private string _entryDir => Path.GetDirectoryName(Assembly.GetEntryAssembly()?.Location ?? AppDomain.CurrentDomain.BaseDirectory) ?? AppDomain.CurrentDomain.BaseDirectory;
        
        private string logDir => Path.Combine(_entryDir, "logs");
        #endregion

        #region Workers

        #region Cleanup

        /// <summary>
        /// Replaced by StartCleanup once it has been cancelled, so a restarted cleanup thread does
        /// not see an old cancellation.
        /// </summary>
        public CancellationTokenSource CleanupThreadCancellationTokenSource { get; set; } = null!;
        public CancellationToken CleanupThreadCancellationToken { get; set; }
        /// <summary>
        /// Null means no cleanup thread is running. StartCleanup checks this to avoid starting a
        /// second thread, and StopCleanup resets it.
        /// </summary>
        public Thread? CleanupThread { get; set; } = null!;

        #endregion

        #region License

        /// <summary>
        /// Cancelled only in StopAll. It ends the daily license loop by releasing its WaitOne
        /// early.
        /// </summary>
        public CancellationTokenSource LicenseThreadCancellationTokenSource { get; set; } = null!;
        public CancellationToken LicenseThreadCancellationToken { get; set; }
        public Thread? LicenseThread { get; set; } = null!;

        #endregion

        #region Watcher

        /// <summary>
        /// Filled in the same order as _settings.Pfade, so SystemWatchers[0] belongs to Pfade[0].
        /// PruefeLizenzFeatures relies on that pairing when only the first path may run.
        /// </summary>
        public List<FSWatcher> SystemWatchers { get; set; } = new List<FSWatcher>();

        #endregion

        #region PrintService

        /// <summary>
        /// Set by StartPrintService, or later by EnsurePrintServiceRunning while still unknown.
        /// Null or empty means no executable was found, and both start paths then do nothing.
        /// </summary>
        private string? _printServicePath;
        /// <summary>
        /// Cancelled in StopAll. The monitor thread waits on its WaitHandle, so cancelling ends the
        /// 30-second wait at once.
        /// </summary>
        public CancellationTokenSource PrintServiceMonitorCancellationTokenSource { get; set; } = null!;
        public CancellationToken PrintServiceMonitorCancellationToken { get; set; }
        public Thread? PrintServiceMonitorThread { get; set; } = null!;

        #endregion

        #endregion

        #region Threads

        #region PredefinedThreads
		
        /// <summary>
        /// Serializes the check-then-enqueue sequence in Watcher_Created. Without it, two events
        /// for the same file on different threads could both pass the duplicate checks and queue
        /// the job twice.
        /// </summary>
        private readonly object _queueLock = new();

		#endregion

        #region Threads

        /// <summary>
        /// Shared by every worker created in SpawnWorkers. Watcher_Created is the only producer
        /// shown here.
        /// </summary>
        public MultiThreadQueue<AnhangExporterJob> JobQueue { get; set; } = new();
        /// <summary>
        /// Maps each worker's token source to its task. StopAll cancels through the keys, and
        /// ExecuteAsync waits on the values.
        /// </summary>
        public Dictionary<CancellationTokenSource, Task> Workers { get; set; } = new();
        /// <summary>
        /// Records when each job key was last enqueued. It drives the 5-second debounce in
        /// Watcher_Created and is pruned of entries older than 30 seconds.
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTime> _queuedJobs = new();

        #endregion

        #endregion

        #endregion

        #region Logging

        /// <summary>
        /// One rolling-file logger per import path, keyed by pfad.Import with null mapped to "".
        /// Entries are created during initialization or on demand by the cleanup routines.
        /// Configured paths that share an import folder also share one logger.
        /// </summary>
        public Dictionary<string, Serilog.Core.Logger> PfadLogger { get; set; } = new();

        #endregion

        #region Methods

        /// <summary>
        /// Erstellt den Dienst, richtet das Logging ein und legt die Abbruch-Tokens der Hintergrund-Threads an.
        /// </summary>
        public Worker(
            Microsoft.Extensions.Options.IOptions<ServiceConfig> config,
            Microsoft.Extensions.Hosting.IHostApplicationLifetime hostApplicationLifetime,
            Microsoft.Extensions.Logging.ILogger<Worker> logger,
            IErrorHandler errorHandler)
        {
            _config = config;
            _hostApplicationLifetime = hostApplicationLifetime;
            _logger = logger;
            _errorHandler = errorHandler;

            // Base logger that writes to the console and to logs\AnhangExporterLog.txt. This file
            // has no rolling interval, unlike the per-path logs.
            var logConfig = new LoggerConfiguration()
                .WriteTo.Console()
                .WriteTo.File(Path.Combine(logDir, "AnhangExporterLog.txt"));

            // Registering the event source can fail, for example without the rights to create it.
            // The exception is swallowed so the service still logs to the console and the file.
            try
            {
                logConfig.WriteTo.EventLog("AnhangExporter", manageEventSource: true);
            }
            catch { }

            Log = logConfig.CreateLogger();

            // All three token sources exist from construction on, so StopAll can cancel them even
            // when the corresponding threads were never started.
            CleanupThreadCancellationTokenSource = new CancellationTokenSource();
            CleanupThreadCancellationToken = CleanupThreadCancellationTokenSource.Token;
            LicenseThreadCancellationTokenSource = new CancellationTokenSource();
            LicenseThreadCancellationToken = LicenseThreadCancellationTokenSource.Token;
            PrintServiceMonitorCancellationTokenSource = new CancellationTokenSource();
            PrintServiceMonitorCancellationToken = PrintServiceMonitorCancellationTokenSource.Token;
        }

        /// <summary>
        /// Startet den Dienst und übernimmt die Initialisierung.
        /// </summary>
        /// <param name="cancellationToken">Das Abbruch-Token</param>
        /// <returns>Eine asynchrone Task für den Start</returns>
        public override async Task StartAsync(CancellationToken cancellationToken)
        {
			_stoppingToken = cancellationToken;
            
            // Perform startup validation
            bool validationSuccess = await ServiceStartupHelper.PerformStartupValidationAsync(cancellationToken);
            
            // On failure the host is stopped and base.StartAsync is not called, so ExecuteAsync
            // never runs and no initialization is scheduled.
            if (!validationSuccess)
            {
                Log.Error("Startup validation failed. Service will not start.");
                _hostApplicationLifetime.StopApplication();
                return;
            }
            
			// Initialization runs on the thread pool so host startup does not wait for the license
			// check, settings loading and thread creation. ExecuteAsync awaits this task before it
			// looks at Workers.
			_initialization = Task.Run(async () => await InitializeServiceAsync(cancellationToken), cancellationToken);
            await base.StartAsync(cancellationToken);
        }

        /// <summary>
        /// Initialisiert den Service asynchron (Lizenzprüfung, Konfiguration, Threads).
        /// </summary>
        /// <param name="cancellationToken">Abbruch-Token</param>
        /// <returns>Asynchrone Task</returns>
        private async Task InitializeServiceAsync(CancellationToken cancellationToken)
        {
            // Any exception during initialization is logged and stops the host, so the service
            // does not keep running half-initialized.
            try
            {
				using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
				cts.CancelAfter(TimeSpan.FromSeconds(10));
                
                // The returned flag is not used here. The license state lives in Program._manager,
                // and PruefeLizenzFeatures reads it at the end of initialization.
                await CheckLicenseAsync();
                Log.Information("AnhangExporter wird gestartet");

                // LoadSettings returns false when the settings end up with no configured paths. In
                // that case nothing below is started.
                if (!LoadSettings())
                {
                    Log.Error("Service wird beendet. Siehe vorherige Fehlermeldung.");
                    _hostApplicationLifetime.StopApplication();
                    return;
                }
                
                StartPrintService();
                
                // Each configured path gets its own watcher, even when two entries share an import
                // folder. The lookup below maps a null Import to "" so such entries share one
                // logger key.
                foreach (var pfad in _settings.Pfade)
                {
                    if (!PfadLogger.ContainsKey(pfad.Import ?? ""))
                    {
                        // The log goes to logs\<GetLogName()>\Import.log. With
                        // RollingInterval.Day, Serilog adds the date to the file name and starts a
                        // new file each day.
                        var path = Path.Combine(logDir, pfad.GetLogName(), "Import.log");
                        PfadLogger.Add(pfad.Import ?? "", new LoggerConfiguration().WriteTo.File(path, rollingInterval: Serilog.RollingInterval.Day, levelSwitch: null).WriteTo.Console().CreateLogger());
                    }

                    // The watcher is only created here, not started. PruefeLizenzFeatures decides
                    // below which watchers start. The poll interval falls back to
                    // FSWatcher.DefaultPollIntervalMs when the config value or the options value
                    // is null.
                    var watcher = new FSWatcher(pfad.Import ?? string.Empty, PfadLogger[pfad.Import ?? ""], _config.Value?.WatcherPollIntervalMs ?? FSWatcher.DefaultPollIntervalMs);
                    // The lambda captures the loop's pfad, which is a fresh variable per
                    // iteration, so every event is handled with the settings of its own path.
                    watcher.FileCreated += (o, e) => Watcher_Created(o, e, pfad);
                    SystemWatchers.Add(watcher);
                }

                // The async license loop runs on a dedicated thread that blocks on its result.
                // IsBackground keeps this thread from holding the process open at exit.
                LicenseThread = new Thread(() => LicenseThreadStart().GetAwaiter().GetResult());
                LicenseThread.IsBackground = true;
                LicenseThread.Start(); 
                StartPrintServiceMonitor();
                

                // Workers are spawned after the watchers exist but before any watcher is started.
                // ExecuteAsync reads Workers only after _initialization has finished, so it sees
                // this dictionary.
                Workers = SpawnWorkers(_config.Value.WorkerCount);
                // First start of watchers and cleanup happens here, based on the license state
                // just checked. No files are picked up before the workers exist.
                PruefeLizenzFeatures();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Service initialization failed");
                _hostApplicationLifetime.StopApplication();
            }
        }

        #region Cleanup

        /// <summary>
        /// Startet den Cleanup-Worker-Thread falls Lizenz und Settings es erlauben.
        /// </summary>
        private void StartCleanup()
        {
            // Cleanup starts only when the setting is on, feature 4 is present, the license is
            // valid and no cleanup thread is registered. Repeated calls from the daily license
            // loop therefore do not start duplicates.
            if (_settings.Cleanup && Program._manager.HasFeature(4) && Program._manager.IsValid && CleanupThread == null)
            {
                Log.Information("Starte Cleanup Thread");
                // A token cancelled by an earlier StopCleanup would end the new thread at once.
                if (CleanupThreadCancellationTokenSource.IsCancellationRequested)
                {
                    CleanupThreadCancellationTokenSource = new CancellationTokenSource();
                    CleanupThreadCancellationToken = CleanupThreadCancellationTokenSource.Token;
                }
                // The thread reads its token from the property on each loop check, so the token
                // must be replaced before this start, as done just above.
                CleanupThread = new System.Threading.Thread(CleanupThreadStart);
                CleanupThread.IsBackground = true;
                CleanupThread.Start();
            }
        }

        /// <summary>
        /// Stoppt den Cleanup-Worker-Thread.
        /// </summary>
        private void StopCleanup()
        {
            // Cancelling releases the thread's WaitOne, and the thread then leaves its loop. The
            // thread is not joined. Setting the reference to null lets a later StartCleanup create
            // a new thread with a fresh token.
            CleanupThreadCancellationTokenSource.Cancel();
            CleanupThread = null;
        }

        #endregion

        /// <summary>
        /// Führt den Hintergrund-Job des Dienstes aus.
        /// </summary>
        /// <param name="stoppingToken">Abbruch-Token</param>
        /// <returns>Task</returns>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Workers are spawned by the background initialization, so it is awaited first.
            await _initialization;
            // Completes once every worker task has ended, which happens after StopAll cancels
            // their tokens. If initialization failed or WorkerCount is 0, Workers is empty and
            // this returns at once.
            await Task.WhenAll(Workers.Select(x => x.Value));
        }

        /// <summary>
        /// Stoppt den Dienst abschließend.
        /// </summary>
        /// <param name="cancellationToken">Abbruch-Token</param>
        /// <returns>Task für das Stoppen</returns>
        public override Task StopAsync(CancellationToken cancellationToken)
        {
            // Cancellation and stopping happen before the optional mail, so watchers and workers
            // are already stopped when the message is sent.
            Log.Information("AnhangExporter wird gestoppt!");
            StopAll();

            // The null-conditional check covers a stop before LoadSettings ran. Whether a mail is
            // actually sent is decided again by SendEmails inside Mail.
            if (_settings?.MailOnStop ?? false)
            {
                // The message uses \r\n, which equals Environment.NewLine on Windows. Mail relies
                // on that to turn the line break into an HTML <br/>.
                Mail(_settings, "AnhangExporter wurde gestoppt", "Der AnhangExporter wurde soeben gestoppt.\r\nSollte das nicht korrekt sein, starten Sie den Dienst bitte neu und kontaktieren Sie ggf. die Ixnotor Deutschland GmbH");
            }

           // Also requests host shutdown here, so the whole application ends whenever this service
           // stops, not only when the host initiated the stop.
           _hostApplicationLifetime.StopApplication();
           return base.StopAsync(cancellationToken);
        }

        /// <summary>
        /// Stoppt alle Hintergrundworker und Überwachungen.
        /// </summary>
        private void StopAll()
        {
            // Cancellation only signals the workers. Their tasks are not awaited here;
            // ExecuteAsync's WhenAll observes them finishing.
            foreach (var (cts, task) in Workers)
            {
                cts.Cancel();
            }
            // Stops file pickup on every path, including watchers that PruefeLizenzFeatures never
            // started.
            foreach(var sw in SystemWatchers)
            {
                sw.Stop();
            }
           StopCleanup();
           // Ends the daily license loop and the print-service monitor through their WaitOne
           // handles. The external print process itself is not stopped.
           LicenseThreadCancellationTokenSource.Cancel();
           PrintServiceMonitorCancellationTokenSource.Cancel();
        }

        /// <summary>
        /// Startet eine Anzahl von Exportworkern im Hintergrund.
        /// </summary>
        /// <param name="count">Anzahl zu startender Worker</param>
        /// <returns>Dictionary mit CancellationTokenSource zu Task</returns>
        private Dictionary<CancellationTokenSource, Task> SpawnWorkers(int count = 1)
        {
            // Builds one worker per count with 1-based ids (count 3 gives ids 1, 2, 3). Each
            // worker gets its own token source, and all workers share the JobQueue and the service
            // logger. A count of 0 or less returns an empty dictionary.
            var workers = new Dictionary<CancellationTokenSource, Task>();

            for (int i = 0; i < count; i++)
            {
                var cts = new CancellationTokenSource();
                var worker = new AnhangExporterWorker(i+1, _config, JobQueue, Log, cts.Token, _errorHandler);
                // The token is passed both to the worker and to Task.Run, so a worker that is
                // cancelled before its task is scheduled never starts Work.
                var task = Task.Run(async () => await worker.Work(), cts.Token);
                workers.Add(cts, task);
            }            
            
            return workers;
        }
        
        /// <summary>
        /// Lädt die Einstellungen aus der Registry und behandelt fehlende Werte.
        /// </summary>
        /// <returns>true bei Erfolg, false bei wiederholten Ladefehlern</returns>
        protected bool LoadSettings()
        {
            // Settings come from three sources in order: the registry, then settings.json next to
            // the executable, then built-in defaults. Whichever source is used, the result is
            // later saved back to the registry.
            var (ok, settings, message) = AnhangExporterSettings.Load();

            if (!ok)
            {
                Log.Warning("Registry-Einstellungen konnten nicht geladen werden: " + message);
                Log.Information("Versuche Einstellungen aus lokaler Konfigurationsdatei zu laden...");

                string localSettingsPath = Path.Combine(_entryDir, "settings.json");
                if (File.Exists(localSettingsPath))
                {
                    try
                    {
                        string json = File.ReadAllText(localSettingsPath);
                        // Deserialize returns null for a JSON "null" document. In that case ok
                        // stays false and the defaults below are created.
                        var loaded = JsonSerializer.Deserialize<AnhangExporterSettings>(json);
                        if (loaded != null)
                        {
                            _settings = loaded;
                            Log.Information("Einstellungen aus lokaler Datei erfolgreich geladen");
                            (ok, settings, message) = (true, loaded, "Aus lokaler Datei geladen");
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Fehler beim Laden der lokalen Einstellungen: " + ex.Message);
                    }
                }

                // Reached when there was no settings.json, it could not be read or parsed, or it
                // held null. An unparsable settings.json is overwritten here with the defaults.
                if (!ok)
                {
                    Log.Warning("Keine Einstellungen gefunden. Erstelle Standardeinstellungen...");
                    _settings = CreateDefaultSettings();

                    try
                    {
                        string jsonDefault = JsonSerializer.Serialize(_settings, new JsonSerializerOptions { WriteIndented = true });
                        File.WriteAllText(localSettingsPath, jsonDefault);
                        Log.Information("Standardeinstellungen in " + localSettingsPath + " gespeichert");
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Konnte Standardeinstellungen nicht speichern: " + ex.Message);
                    }
                }
            }
            else
            {
                // After a successful registry load, a copy goes to settings.json. The fallback
                // above can then restore the last good registry settings. Write errors are
                // ignored, since the registry copy is still in use.
                _settings = settings;

                try
                {
                    string localSettingsPath = Path.Combine(_entryDir, "settings.json");
                    string json = JsonSerializer.Serialize(_settings, new JsonSerializerOptions { WriteIndented = true });
                    File.WriteAllText(localSettingsPath, json);
                    Log.Debug("Registry-Einstellungen als Backup in lokale Datei gespeichert");
                }
                catch { }
            }

            // Runs before the Save below, so an XmlDir moved to the new default is stored back.
            // LogDir is always reset to the logs folder beside the executable, whatever the source
            // said.
            EnsureXmlDirectory();
            _settings.LogDir = Path.Combine(_entryDir, "logs");

            // Saving happens even after a registry load, so the XmlDir and LogDir adjustments
            // persist. A failure is only logged and does not stop startup.
            var (saveOk, error) = AnhangExporterSettings.Save(_settings);
            if (!saveOk)
            {
                Log.Information("Konnte Einstellungen nicht in Registry speichern: " + error);
            }

            if (_settings == null)
            {
                Log.Error("Einstellungen sind null - Konfiguration konnte nicht geladen werden");
                return false;
            }

            // Built-in defaults always contain one path, so this fails only for loaded settings
            // with an empty Pfade list. InitializeServiceAsync then stops the host.
            if (_settings.Pfade.Count == 0)
            {
                Log.Error("Keine Import/Export-Pfade konfiguriert. Bitte AnhangExporterManager oeffnen und mindestens einen Pfad anlegen.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Export history location under the machine-wide application data folder (usually
        /// C:\ProgramData\AnhangExporter\xml). It does not depend on the install folder.
        /// </summary>
        internal static string DefaultXmlDir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AnhangExporter", "xml");

        /// <summary>
        /// Legt das Verzeichnis für die Export-Historie (exported*.xml) explizit an.
        ///
        /// Ein bereits konfigurierter Wert ausserhalb des Programmverzeichnisses bleibt unangetastet.
        /// Andernfalls wird CommonApplicationData\AnhangExporter\xml verwendet und die *.xml-Dateien
        /// aus dem alten Verzeichnis im Programmordner werden dorthin kopiert. Bestehende Dateien im
        /// neuen Ziel werden nie ueberschrieben; das alte Verzeichnis bleibt als Sicherung stehen.
        /// Kann das neue Verzeichnis nicht erstellt werden, wird weiterhin das alte verwendet.
        /// </summary>
        private void EnsureXmlDirectory()
        {
            // Former default history folder inside the program folder. A reinstall can remove this
            // folder, which is why history is moved out of it.
            string alterDefault = Path.Combine(_entryDir, "xml");
            string neuerDefault = DefaultXmlDir;

            // A non-blank XmlDir counts as configured only if it lies outside the program folder.
            // A value such as <program>\xml, the old default, is treated as unset and replaced by
            // the new default.
            bool konfiguriert = !string.IsNullOrWhiteSpace(_settings.XmlDir)
                                && !IstUnterhalbVon(_settings.XmlDir, _entryDir);

            if (konfiguriert)
            {
                // The configured value is kept even when the folder cannot be created. The result
                // is ignored.
                TryCreateDirectory(_settings.XmlDir);
                return;
            }

            // If the new folder cannot be created, the setting falls back to the old folder so
            // exports still have a history location.
            if (!TryCreateDirectory(neuerDefault))
            {
                Log.Error($"Das Verzeichnis für die Export-Historie ({neuerDefault}) konnte nicht erstellt werden. "
                          + $"Es wird weiterhin {alterDefault} verwendet - diese Historie geht bei einer Neuinstallation verloren!");
                _settings.XmlDir = alterDefault;
                TryCreateDirectory(alterDefault);
                return;
            }

            _settings.XmlDir = neuerDefault;

            // No old folder means nothing to migrate; the new default is already set.
            if (!Directory.Exists(alterDefault))
            {
                return;
            }

            try
            {
                // Only top-level *.xml files are copied. Subfolders and other files in the old
                // folder are left alone.
                var dateien = Directory.GetFiles(alterDefault, "*.xml");
                int kopiert = 0;
                foreach (var alt in dateien)
                {
                    string ziel = Path.Combine(neuerDefault, Path.GetFileName(alt));
                    // Files already in the target win. For example, with a.xml and b.xml in the
                    // old folder and a.xml already in the new one, only b.xml is copied and the
                    // log reports 1 of 2.
                    if (!File.Exists(ziel))
                    {
                        File.Copy(alt, ziel);
                        kopiert++;
                    }
                }

                // After the first migration every file exists in the target, so later starts copy
                // nothing and stay silent.
                if (kopiert > 0)
                {
                    Log.Information($"Export-Historie migriert: {kopiert} von {dateien.Length} XML-Datei(en) von \"{alterDefault}\" nach \"{neuerDefault}\" kopiert. "
                                    + $"Das alte Verzeichnis bleibt als Sicherung bestehen.");
                }
            }
            catch (Exception ex)
            {
                // Files copied before the error stay in place. The next start retries and again
                // skips existing files.
                Log.Error(ex, $"Die Export-Historie konnte nicht vollständig von \"{alterDefault}\" nach \"{neuerDefault}\" migriert werden: {ex.Message}. "
                              + $"Achtung: bereits exportierte Anhänge können dadurch erneut exportiert werden.");
            }
        }

        /// <summary>
        /// true, wenn <paramref name="pfad"/> gleich <paramref name="verzeichnis"/> oder darunter liegt.
        /// Nutzt feste trailing-Separator am Verzeichnis-Ende, damit "Foo" nicht als "Foo-Bar\..."
        /// blind StartsWith matcht.
        /// </summary>
        private static bool IstUnterhalbVon(string pfad, string verzeichnis)
        {
            // Both paths are made absolute first, so a relative path is resolved against the
            // current directory. Example with base "C:\App": "C:\App" and "c:\app\xml" return
            // true, while "C:\App-Bar\xml" returns false because it is compared against "C:\App\".
            // Trimming the base first means "C:\App\" behaves like "C:\App".
            try
            {
                string voll = Path.GetFullPath(pfad);
                string basis = Path.GetFullPath(verzeichnis).TrimEnd(Path.DirectorySeparatorChar);
                return voll.Equals(basis, StringComparison.OrdinalIgnoreCase)
                       || voll.StartsWith(basis + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // Invalid paths return false. In EnsureXmlDirectory this makes an unparsable
                // XmlDir count as configured, so it is kept.
                return false;
            }
        }

        /// <summary>
        /// Returns true also when the folder already exists. Any exception, such as missing rights
        /// or an invalid path, yields false instead of propagating.
        /// </summary>
        private static bool TryCreateDirectory(string pfad)
        {
            try
            {
                Directory.CreateDirectory(pfad);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Erzeugt Standardeinstellungen und legt die Standardverzeichnisse an.
        /// </summary>
        /// <returns>Die erstellten AnhangExporterSettings</returns>
        private AnhangExporterSettings CreateDefaultSettings()
        {
            // Defaults use one import/export folder pair beside the executable with printing off.
            // CleanupInterval is in minutes (CleanupThreadStart multiplies it by 60*1000), so 5
            // means a 5-minute cycle.
            var settings = new AnhangExporterSettings
            {
                Pfade = new List<CheckPfad>(
                new[]{new CheckPfad(){Import = Path.Combine(_entryDir, "import"), Export = Path.Combine(_entryDir, "export"),Print = false, UseDefaultPath=false}}),
                StandardExportPfad = Path.Combine(_entryDir, "export"),
                LogDir = Path.Combine(_entryDir, "logs"),
                XmlDir = DefaultXmlDir,
                BufferSize = 65536,
                ExportFileTypes = new List<string> { ".pdf", ".doc", ".docx", ".xls", ".xlsx" },
                SendEmails = false,
                UnpackZip = false,
                OriginalNamen = true,
                Cleanup = false,
                CleanupInterval = 5,
                Color = [0, 137, 255],
            };

            try
            {
                // Import and Export were just assigned non-null, hence the null-forgiving
                // operators. Creating the folders up front gives the watcher and the export an
                // existing location.
                Directory.CreateDirectory(settings.Pfade[0].Import!);
                Directory.CreateDirectory(settings.Pfade[0].Export!);
                Directory.CreateDirectory(settings.LogDir);
                Directory.CreateDirectory(settings.XmlDir);
            }
            catch (Exception ex)
            {
                // Creation errors are only logged, and the settings are returned anyway. Folders
                // that are missing then surface later in the watcher or the cleanup.
                Log.Error("Fehler beim Erstellen der Standardverzeichnisse: " + ex.Message);
            }

            return settings;
        }

        /// <summary>
        /// Prüft anhand der Features der Lizenz, ob notwendige Hintergrundprozesse und Watcher aktiviert werden dürfen.
        /// </summary>
        private void PruefeLizenzFeatures()
        {
            // Without feature 4 or without a valid license, cleanup is stopped and only the first
            // path is watched. This runs after every license check, so a license that stops
            // qualifying disables the extra watchers on the next round.
            if (!Program._manager.HasFeature(4) || !Program._manager.IsValid)
            {
                StopCleanup();

                if (SystemWatchers.Count == 0)
                {
                    Log.Information("Keine FSWatcher in der Liste.");
                    return;
                }

                if (SystemWatchers.Count > 1)
                {
                    // Lists the import paths of all entries after the first, i.e. the ones that
                    // will not be watched, for the log message.
                    var geschwaerzt = _settings.Pfade.Skip(1).Select(p => p.Import);
                    Log.Error("Lizenzverstoss: Ohne PRO-Lizenz ist nur 1 Import-Pfad erlaubt, konfiguriert sind {Anzahl}. Es wird nur {Pfad} ueberwacht, ignoriert: {Ignoriert}",
                              SystemWatchers.Count, _settings.Pfade[0].Import, string.Join("; ", geschwaerzt));
                    // Stops watchers 1..n only if they are running. They stay in the list and are
                    // restarted by the licensed branch below once the license qualifies again.
                    for (int i = 1; i < SystemWatchers.Count; i++)
                    {
                        var fsw = SystemWatchers[i];
                        if (fsw.IsRunning)
                            fsw.Stop();
                    }
                }

                // The first watcher is started if needed. Both outcomes end the method, so the
                // licensed branch is never reached here.
                if (!SystemWatchers[0].IsRunning)
                {
                    SystemWatchers[0].Start();
                    return;
                }
                return;
            }

            // Licensed case: StartCleanup itself checks the Cleanup setting and whether a thread
            // is already running, and every watcher not yet running is started.
            StartCleanup();

            for (int i = 0; i < SystemWatchers.Count; i++)
            {
                var fsw = SystemWatchers[i];
                if (!fsw.IsRunning)
                    fsw.Start();
            }
        }

        /// <summary>
        /// Auswertung des Queue-Elements und entsprechendes Einfügen oder Ignorieren.
        /// </summary>
        /// <param name="sender">Sender-Objekt</param>
        /// <param name="e">Ereignisargument</param>
        /// <param name="pfad">Der Pfad für den Eintrag</param>
         private void Watcher_Created(object sender, FileSystemEventArgs e, CheckPfad pfad)
        {
            // Events are handled only for paths that have a logger. Initialization creates one for
            // every import path, so this normally holds.
            if (PfadLogger.ContainsKey(pfad.Import ?? ""))
            {
                // FromFile decides whether the file becomes a job. A null result, or a job without
                // paths or TobitId, is dropped without queueing.
                var job = AnhangExporterJob.FromFile(e.FullPath, pfad, PfadLogger[pfad.Import ?? ""], _settings);
                if (job != null && job.Pfade != null && job.TobitId != null)
                {
                    // The key identifies a job by TobitId plus import and export folder, e.g.
                    // "42_C:\in_C:\out". The same id on another path pair is a different job.
                    var jobKey = $"{job.TobitId}_{job.Pfade.Import}_{job.Pfade.Export}";
                    
                    lock (_queueLock)
                    {
                        // Debounce: for a key enqueued less than 5 seconds ago the event is
                        // dropped, e.g. when a file is reported twice in quick succession. At 5
                        // seconds or later the queue check below decides.
                        if (_queuedJobs.TryGetValue(jobKey, out var lastQueueTime))
                        {
                            var timeSinceLastQueue = DateTime.Now - lastQueueTime;
                            if (timeSinceLastQueue.TotalSeconds < 5)
                            {
                                return;
                            }
                        }
                        
                        // Also skips the job if an identical one is still waiting in the queue.
                        // The comparison uses string.Equals, so it is ordinal and case-sensitive;
                        // "C:\In" and "C:\in" count as different.
                        if (!JobQueue.Any(x => x != null && x.Pfade != null && x.Pfade.Import != null && x.Pfade.Export != null && x.TobitId != null 
                                          && x.Pfade.Import.Equals(job.Pfade.Import) 
                                          && x.Pfade.Export.Equals(job.Pfade.Export) 
                                          && x.TobitId.Equals(job.TobitId)))
                        {
                            // The timestamp is recorded only when the job is actually enqueued. An
                            // event rejected by the queue check does not extend the debounce
                            // window.
                            _queuedJobs.AddOrUpdate(jobKey, DateTime.Now, (k, v) => DateTime.Now);
                            
                            PfadLogger[pfad.Import ?? ""].Information("Queueing: " + job.TobitId);
                            JobQueue.Enqueue(job);
                            
                            // Entries older than 30 seconds are removed, but only when something
                            // is enqueued. The dictionary therefore grows at most by the jobs
                            // queued within the last 30 seconds plus the entries since the last
                            // enqueue.
                            var cutoffTime = DateTime.Now.AddSeconds(-30);
                            var expiredKeys = _queuedJobs.Where(kvp => kvp.Value < cutoffTime).Select(kvp => kvp.Key).ToList();
                            foreach (var key in expiredKeys)
                            {
                                _queuedJobs.TryRemove(key, out _);
                            }
                        }
                    }
                }
            }
        }

        #region LicenseCheck
        /// <summary>
        /// Prüft asynchron die aktuell gültige Lizenz gegen die API und meldet das Ergebnis.
        /// </summary>
        /// <returns>True wenn PRO-Lizenz gültig, sonst false</returns>
        private async Task<bool> CheckLicenseAsync()
        {
            // Demo-Lizenzen MÜSSEN immer online validiert werden!
            // Registry-Einträge dürfen NIEMALS für Demo-Lizenzen respektiert werden.
            var isDemoInRegistry = Program._manager.Lizenz?.LicenseType.LicenseTypeId == 2;
            // The API call is skipped when the registry license carries feature 4, is not license
            // type 2 and the manager does not require online validation. API validation is then
            // marked successful without contacting the API.
            if (Program._manager.Lizenz?.Features?.Any(f => f.FeatureId == 4) == true && !isDemoInRegistry && !Program._manager.RequiresOnlineValidation)
            {
                Log.Information("PRO-Lizenz in Registry - keine weitere API-Pruefung noetig");
                Program._manager.SetApiValidationSuccess(true);
                return true;
            }

            try
            {
                // Any exception from validation, whether a network or an API failure, is handled
                // by the catch below. The license is then reported as not sufficient for this
                // round.
                await Program._manager.ValidateAsync(false);
                Program._manager.SetApiValidationSuccess(true);
                Log.Debug("API Validierung erfolgreich");
            }
            catch (Exception ex)
            {
                Log.Warning($"API nicht erreichbar: {ex.Message}");
                Program._manager.SetApiValidationSuccess(false);
                
                // For license type 2 a failed API call is logged separately. The method returns
                // false either way.
                if (isDemoInRegistry)
                {
                    Log.Warning("Demo-Lizenz ohne API-Verbindung - PRO Features deaktiviert");
                }
                
                return false;
            }

            // After a successful API call the result depends only on the manager's current state:
            // feature 4 present and license valid.
            if (!Program._manager.HasFeature(4) || !Program._manager.IsValid)
            {
                Log.Information("Kostenlose Lizenz: Der AnhangExporter steht nur mit dem kostenlosen Umfang zur Verfuegung - keine ZIP, kein Druck, nur 1 Ordner");
                return false;
            }

            Log.Information("Es ist eine gueltige PRO Lizenz aktiviert!");
            return true;
        }
        #endregion
        
        #region CleanupWorker
        /// <summary>
        /// Thread-Start-Routine für den Bereinigungsprozess.
        /// </summary>
        private void CleanupThreadStart()
        {
            // Logs the cleanup configuration once per thread start. A changed configuration shows
            // up only after cleanup is stopped and started again.
            Log.Information($"Bereinigung Einstellungen Interval: {_settings.CleanupInterval} - Groesse ({_settings.SizeCleanup}): {_settings.CleanupSize} | Zeit ({_settings.TimeCleanup}): {_settings.CleanupTime} | Typ ({_settings.TypeCleanup}): {string.Join(",", _settings.CleanupTypes)}");

            while (!CleanupThreadCancellationToken.IsCancellationRequested)
            {
                try
                {
                    CleanupThreadCancellationToken.ThrowIfCancellationRequested();
                    if (_settings.LogCleanupToEventLog)
                    {
                        Log.Information("Bereinige...");
                    }

                    // The three modes run in order size, time, type, and each lists the export
                    // folder again. A file deleted by an earlier mode is not seen by the later
                    // ones.
                    if (_settings.SizeCleanup)
                        SizeCleanup();

                    if (_settings.TimeCleanup)
                        TimeCleanup();

                    if (_settings.TypeCleanup)
                        TypeCleanup();

                    if (_settings.LogCleanupToEventLog)
                    {
                        Log.Information("Bereinigung fertig!");
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Fehler während der Bereinigung. Der Bereinigungsprozess wird beim nächsten Interval fortgesetzt.");
                }

                // Wait for the specified interval (converted to milliseconds) or until cancellation is requested
                var cancelled = CleanupThreadCancellationToken.WaitHandle.WaitOne(_settings.CleanupInterval * 60 * 1000);
                
                // Exit if cancellation was requested
                if (cancelled)
                {
                    break;
                }
            }
            
            Log.Information("Cleanup Thread wird beendet");
        }

        /// <summary>
        /// Deletes files whose extension appears in CleanupTypes. Each configured path is handled
        /// separately, using its export folder or StandardExportPfad when Export is blank. Errors
        /// on one path do not stop the others.
        /// </summary>
        private void TypeCleanup()
        {
            foreach (var pfad in _settings.Pfade)
            {
                string exportDir = string.IsNullOrWhiteSpace(pfad.Export) ? _settings.StandardExportPfad : pfad.Export;

                Serilog.Core.Logger? log = null;
                // The logger is created on demand with the same configuration as during
                // initialization, so every path always has a logger to write to.
                if (PfadLogger.ContainsKey(pfad.Import ?? ""))
                {
                    log = PfadLogger[pfad.Import ?? ""];
                }
                else
                {
                    PfadLogger.Add(pfad.Import??"", new LoggerConfiguration().WriteTo.File(Path.Combine(logDir, pfad.GetLogName(), "Import.log"), rollingInterval: Serilog.RollingInterval.Day, levelSwitch: null).WriteTo.Console().CreateLogger());
                    log = PfadLogger[pfad.Import ?? ""];
                }

                try
                {
                    // Only files directly in the export folder are considered. Subfolders are not
                    // searched.
                    var files = Directory.GetFiles(exportDir).ToList();

                    foreach(var file in files)
                    {
                        var info = new FileInfo(file);
                        // FileInfo.Extension includes the dot and keeps the case, so "report.PDF"
                        // yields ".PDF", which does not equal an entry ".pdf".
                        var extension = info.Extension;

                        foreach (var ext in _settings.CleanupTypes)
                        {
                            // The extension must equal the entry (ordinal, case-sensitive), so
                            // ".doc" does not match ".docx" and an empty entry matches no file. The
                            // break stops at the first matching entry so a file is handled once.
                            if (extension.Equals(ext) && File.Exists(file))
                            {
                                try
                                {
                                    File.Delete(file);
                                    log.Information($"[CleanupType] Die Datei \"{file}\" wurde erfolgreich geloescht. Die Datei Erweiterung war: {extension} die gefundene Erweiterung vom User war: {ext}");
                                    break;
                                }
                                catch (Exception ex)
                                {
                                    // After a failed delete the loop stops as well, so a file is
                                    // attempted at most once per run and retried on the next
                                    // cycle.
                                    log.Error(ex, "[CleanupType] Fehler beim loeschend er Datei \"" + file + "\"");
                                    break;
                                }
                            }
                        }
                    }
                }
                catch (UnauthorizedAccessException ex)
                {
                    log.Error(ex, "[CleanupType] Zugriff verweigert auf Exportverzeichnis: " + exportDir);
                }
                catch (IOException ex)
                {
                    log.Error(ex, "[CleanupType] Fehler beim Zugriff auf Exportverzeichnis: " + exportDir);
                }
                catch (Exception ex)
                {
                    log.Error(ex, "[CleanupType] Unerwarteter Fehler bei der Bereinigung von: " + exportDir);
                }
            }
        }

        /// <summary>
        /// Deletes files older than CleanupTime minutes, counted from their creation time. Each
        /// path's export folder, or StandardExportPfad when Export is blank, is handled separately.
        /// </summary>
        private void TimeCleanup()
        {
            foreach (var pfad in _settings.Pfade)
            {
                string exportDir = string.IsNullOrWhiteSpace(pfad.Export) ? _settings.StandardExportPfad : pfad.Export;

                Serilog.Core.Logger? log = null;
                if (PfadLogger.ContainsKey(pfad.Import ?? ""))
                {
                    log = PfadLogger[pfad.Import ?? ""];
                }
                else
                {
                    PfadLogger.Add(pfad.Import??"",new LoggerConfiguration().WriteTo.File(Path.Combine(logDir, pfad.GetLogName() , "Import.log"), rollingInterval: Serilog.RollingInterval.Day, levelSwitch: null).WriteTo.Console().CreateLogger());
                    log = PfadLogger[pfad.Import ?? ""];
                }

                try
                {

                    var files = Directory.GetFiles(exportDir).ToList();
                    foreach (var file in files)
                    {
                        var info = new FileInfo(file);
                        // Deadline = creation time + CleanupTime minutes. Example: CleanupTime 60
                        // and a file created at 10:00 gives 11:00, so the first run at or after
                        // 11:00 deletes it. With CleanupTime 0, every listed file is due.
                        var date = info.CreationTime.AddMinutes(_settings.CleanupTime);
                        // File.Exists skips files that disappeared after the listing, for example
                        // ones removed by another process.
                        if (DateTime.Now >= date && File.Exists(file))
                        {
                            try
                            {
                                File.Delete(file);
                                log.Information($"[CleanupTime] Die Datei \"{file}\" wurde erfolgreich geloescht. Die Datei wurde am {info.CreationTime.ToString()} erstellt");
                            }
                            catch (Exception ex)
                            {
                                log.Error(ex, "[CleanupTime] Fehler beim l�schend er Datei \"" + file + "\"");
                            }
                        }
                    }
                }
                catch (UnauthorizedAccessException ex)
                {
                    log.Error(ex, "[CleanupTime] Zugriff verweigert auf Exportverzeichnis: " + exportDir);
                }
                catch (IOException ex)
                {
                    log.Error(ex, "[CleanupTime] Fehler beim Zugriff auf Exportverzeichnis: " + exportDir);
                }
                catch (Exception ex)
                {
                    log.Error(ex, "[CleanupTime] Unerwarteter Fehler bei der Bereinigung von: " + exportDir);
                }
            }
        }

        /// <summary>
        /// Deletes small files: size is converted to KB (bytes / 1024) and compared with
        /// CleanupSize. Each path's export folder, or StandardExportPfad when Export is blank, is
        /// handled separately.
        /// </summary>
        private void SizeCleanup()
        {
            foreach (var pfad in _settings.Pfade)
            {
                string exportDir = string.IsNullOrWhiteSpace(pfad.Export) ? _settings.StandardExportPfad : pfad.Export;

                Serilog.Core.Logger? log = null;
                if (PfadLogger.ContainsKey(pfad.Import ?? ""))
                {
                    log = PfadLogger[pfad.Import ?? ""];
                }
                else
                {
                    PfadLogger.Add(pfad.Import??"",new LoggerConfiguration().WriteTo.File(Path.Combine(logDir, pfad.GetLogName(), "Import.log"), rollingInterval: Serilog.RollingInterval.Day, levelSwitch: null).WriteTo.Console().CreateLogger());
                    log = PfadLogger[pfad.Import ?? ""];
                }

                try
                {

                    var files = Directory.GetFiles(exportDir).ToList();
                    foreach (var file in files)
                    {
                        var info = new FileInfo(file);
                        // Example with CleanupSize 10: 10,240 bytes gives 10.0 KB and is deleted,
                        // while 10,241 bytes gives about 10.001 KB and is kept. Empty files give 0
                        // and are deleted whenever CleanupSize is 0 or more.
                        var size = info.Length / 1024d;
                        if (size <= _settings.CleanupSize && File.Exists(file))
                        {
                            try
                            {
                                File.Delete(file);
                                // The log reports the size in bytes, not in the KB used for the
                                // comparison.
                                log.Information($"[CleanupSize] Die Datei \"{file}\" wurde erfolgreich geloescht. Die Groesse war {info.Length}");
                            }
                            catch (Exception ex)
                            {
                                log.Error(ex, "[CleanupSize] Fehler beim l�schend er Datei \"" + file + "\"");
                            }
                        }
                    }
                }
                catch (UnauthorizedAccessException ex)
                {
                    log.Error(ex, "[CleanupSize] Zugriff verweigert auf Exportverzeichnis: " + exportDir);
                }
                catch (IOException ex)
                {
                    log.Error(ex, "[CleanupSize] Fehler beim Zugriff auf Exportverzeichnis: " + exportDir);
                }
                catch (Exception ex)
                {
                    log.Error(ex, "[CleanupSize] Unerwarteter Fehler bei der Bereinigung von: " + exportDir);
                }
            }
        }

        #endregion

        #region LicenceWorker
        /// <summary>
        /// Thread-Start-Routine zur wiederkehrenden Lizenzprüfung.
        /// </summary>
        private async Task LicenseThreadStart()
        {
            // Each round checks the license, applies it to watchers and cleanup, sends a heartbeat
            // if due, and then waits _licenseIntervalDays. The completion message is logged
            // regardless of the check's result.
            while (!LicenseThreadCancellationToken.IsCancellationRequested)
            {
                Log.Information("Lizenz wird geprueft...");
                
                try
                {
                    // Catches a cancellation that happened between the loop check and this point,
                    // ending the loop before another license check starts.
                    LicenseThreadCancellationToken.ThrowIfCancellationRequested();
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                // The returned flag is discarded. PruefeLizenzFeatures reads the state that
                // CheckLicenseAsync leaves in Program._manager.
                await CheckLicenseAsync();
                PruefeLizenzFeatures();
                
                await SendHeartbeatIfNeeded();
                
                Log.Information("Lizenz Pruefung erfolgreich abgeschlossen!");
                
                // WaitOne returns true when the token is cancelled and false when the interval
                // elapses. Despite the variable name, true means stop and false starts the next
                // round.
                var timeoutTriggered = LicenseThreadCancellationToken.WaitHandle.WaitOne(_licenseIntervalDays * 24 * 60 * 60 * 1000);
                
                if (timeoutTriggered)
                {
                    break;
                }
            }
        }
        #endregion

        #region Heartbeat
        /// <summary>
        /// Sendet einen Heartbeat an die API falls fällig (STANDARD Lizenzen).
        /// </summary>
        private async Task SendHeartbeatIfNeeded()
        {
            // Errors of any kind, including from the API call, are logged as a warning, so a
            // failed heartbeat never ends the license loop.
            try
            {
                var lizenz = Program._manager.Lizenz;
                // Only license type 1 sends heartbeats. A missing license gives null, which is not
                // 1, so nothing is sent either.
                if (lizenz?.LicenseType.LicenseTypeId != 1)
                {
                    return;
                }
                
                var shouldSend = Program._manager.ShouldSendHeartbeat();
                if (!shouldSend)
                {
                    Log.Debug("Heartbeat nicht faellig - uebersprungen");
                    return;
                }
                
                Log.Information("Sende Heartbeat an API...");
                // The heartbeat date is stored only after a successful send. A failed or false
                // result leaves the heartbeat due, so it is tried again in the next license round.
                if (await Program._manager.SendHeartbeatAsync())
                {
                    Program._manager.SaveHeartbeatDate();
                    Log.Information("Heartbeat erfolgreich gesendet");
                }
            }
            catch (Exception ex)
            {
                Log.Warning($"Heartbeat konnte nicht gesendet werden: {ex.Message}");
            }
        }
        #endregion

        #region Mail
        /// <summary>
        /// Sendet eine E-Mail über die konfigurierten SMTP-Einstellungen.
        /// </summary>
        /// <param name="settings">Die Einstellungen</param>
        /// <param name="betreff">Betreff der Mail</param>
        /// <param name="nachricht">Nachrichtentext</param>
        private void Mail(AnhangExporterSettings settings, string betreff, string nachricht )
        {
            // Nothing happens unless SendEmails is set. The sender falls back from FromEmail to
            // MailBenutzer, and without either the mail is not attempted.
            if (settings.SendEmails)
            {
                var fromAddress = !string.IsNullOrWhiteSpace(settings.FromEmail) ? settings.FromEmail : settings.MailBenutzer;

                if (string.IsNullOrWhiteSpace(fromAddress))
                {
                    Log.Error("Es kann keine Email versendet werden: Es ist keine Absender-Adresse (FromEmail) konfiguriert.");
                    return;
                }

                try
                {
                    // Credentials are set from MailBenutzer and MailPasswort as given, even when
                    // they are empty. Send below is synchronous, so StopAsync waits until the SMTP
                    // exchange finishes or fails.
                    using var smtpClient = new SmtpClient(settings.MailServer, settings.MailPort)
                    {
                        Credentials = new System.Net.NetworkCredential(settings.MailBenutzer, settings.MailPasswort),
                        EnableSsl = settings.UseSSL
                    };

                    // The body is sent as HTML, so each Environment.NewLine is turned into <br/>
                    // to keep the line breaks.
                    using var message = new MailMessage(fromAddress, settings.MailEmpfänger, betreff, nachricht.Replace(Environment.NewLine, "<br/>"))
                    {
                        IsBodyHtml = true
                    };

                    smtpClient.Send(message);
                }
                catch (FormatException ex)
                {
                    Log.Error(ex, $"Fehler beim senden einer Email: Absender (\"{fromAddress}\") oder Empfänger (\"{settings.MailEmpfänger}\") ist keine gültige E-Mail-Adresse.");
                }
                catch (Exception ex)
                {
                    Log.Error("Fehler beim senden einer Email. Fehler: {ex}", ex);
                }
            }
        }
        #endregion

        #region Print Service Management
        /// <summary>
        /// Startet den Print Service Hintergrundprozess, falls konfiguriert.
        /// </summary>
        private void StartPrintService()
        {
            try
            {
                // Printing counts only for paths with Print set and a non-blank Printer name.
                // StartPrintServiceMonitor uses the same condition, so the monitor runs exactly
                // when this method tries to start the process.
                var needsPrintService = _settings.Pfade.Any(p => p.Print && !string.IsNullOrWhiteSpace(p.Printer));
                
                Log.Information("Print Service Überprüfung: {NeedsPrint} Pfade gefunden, die Drucken benötigen", _settings.Pfade.Count(p => p.Print && !string.IsNullOrWhiteSpace(p.Printer)));
                
                if (!needsPrintService)
                {
                    Log.Information("Print Service wird nicht gestartet - keine Pfade mit Druckerkonfiguration");
                    return;
                }

                // Find PrintService path
                _printServicePath = FindPrintServicePath();
                // FindPrintServicePath has already logged the locations it checked, so nothing
                // more is logged here.
                if (string.IsNullOrEmpty(_printServicePath))
                {
                    return;
                }

                // Check if PrintService is already running
                var processes = System.Diagnostics.Process.GetProcessesByName("AnhangExporter.PrintService");
                try
                {
                    if (processes.Length > 0)
                    {
                        Log.Information("Print Service läuft bereits");
                        return;
                    }
                }
                finally
                {
                    // The finally block also runs on the early return above, so the Process
                    // objects from the lookup are disposed in every case.
                    foreach (var p in processes) p?.Dispose();
                }

                // Start PrintService
                var startInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = _printServicePath,
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(_printServicePath)
                };

                // Disposing the Process object only releases its handle; the started print process
                // keeps running.
                using var process = System.Diagnostics.Process.Start(startInfo);
                if (process != null)
                {
                    Log.Information("Print Service erfolgreich gestartet: {Path}", _printServicePath);

                    // Ensure PrintService is in autostart
                    EnsurePrintServiceAutostart(_printServicePath);
                }
                else
                {
                    Log.Warning("Print Service konnte nicht gestartet werden");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Fehler beim Starten des Print Service");
            }
        }

        /// <summary>
        /// Stellt sicher, dass der PrintService im Autostart eingetragen ist.
        /// </summary>
        /// <param name="printServicePath">Pfad zur PrintService-Datei</param>
        private void EnsurePrintServiceAutostart(string printServicePath)
        {
            try
            {
                // Uses the Run key of the current user, meaning the account this service runs
                // under. The value is read first and written only when it differs from the given
                // path.
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", false);
                var currentValue = key?.GetValue("AnhangExporterPrintService") as string;
                
                if (currentValue != printServicePath)
                {
                    // OpenSubKey does not create the key, so when the Run key is missing updateKey
                    // is null and nothing is written.
                    using var updateKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
                    updateKey?.SetValue("AnhangExporterPrintService", printServicePath);
                    Log.Information("Print Service in Autostart eingetragen: {Path}", printServicePath);
                }
                else
                {
                    Log.Information("Print Service bereits im Autostart vorhanden");
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Konnte Print Service nicht in Autostart eintragen");
            }
        }

        /// <summary>
        /// Startet den PrintService Monitor Thread, der überwacht ob der PrintService läuft.
        /// </summary>
        private void StartPrintServiceMonitor()
        {
            // The monitor thread is started only when at least one path prints. Without a thread,
            // the print process is not restarted after it exits.
            var needsPrintService = _settings.Pfade.Any(p => p.Print && !string.IsNullOrWhiteSpace(p.Printer));
            if (!needsPrintService)
            {
                Log.Debug("PrintService Monitor wird nicht gestartet - keine Pfade mit Druckerkonfiguration");
                return;
            }
            
            PrintServiceMonitorThread = new System.Threading.Thread(PrintServiceMonitorThreadStart);
            PrintServiceMonitorThread.IsBackground = true;
            PrintServiceMonitorThread.Start();
            Log.Information("PrintService Monitor Thread gestartet");
        }

        /// <summary>
        /// Thread-Start-Routine zur Überwachung des PrintService.
        /// </summary>
        private void PrintServiceMonitorThreadStart()
        {
            Log.Debug("PrintService Monitor Thread läuft");
            
            // The first check happens 30 seconds after start, because the wait comes before
            // EnsurePrintServiceRunning. Exceptions are logged and the loop continues with the
            // next interval.
            while (!PrintServiceMonitorCancellationToken.IsCancellationRequested)
            {
                try
                {
                    // Prüfe alle 30 Sekunden ob PrintService läuft
                    if (PrintServiceMonitorCancellationToken.WaitHandle.WaitOne(TimeSpan.FromSeconds(30)))
                    {
                        break; // Cancellation requested
                    }
                    
                    EnsurePrintServiceRunning();
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Fehler im PrintService Monitor Thread");
                }
            }
            
            Log.Debug("PrintService Monitor Thread beendet");
        }

        /// <summary>
        /// Stellt sicher, dass der PrintService läuft, und startet ihn bei Bedarf neu.
        /// </summary>
        private void EnsurePrintServiceRunning()
        {
            // Errors from the lookup or the start are logged here, so the monitor loop keeps
            // running.
            try
            {
                // Wenn kein Pfad bekannt, versuche ihn zu finden
                if (string.IsNullOrEmpty(_printServicePath))
                {
                    // The path is looked up again on every round while it is unknown.
                    // FindPrintServicePath logs its warnings each time it fails, i.e. every 30
                    // seconds.
                    _printServicePath = FindPrintServicePath();
                }
                
                if (string.IsNullOrEmpty(_printServicePath))
                {
                    return; // PrintService nicht gefunden
                }

                // Prüfe ob PrintService läuft
                var processes = System.Diagnostics.Process.GetProcessesByName("AnhangExporter.PrintService");
                try
                {
                    if (processes.Length > 0)
                    {
                        return; // PrintService läuft bereits
                    }

                    // PrintService ist nicht gelaufen - starte ihn neu!
                    string printPath = "C:\\AnhangExporter-Print";
                    int pendingFiles = 0;
                    
                    if (Directory.Exists(printPath))
                    {
                        // Counts *.pdf files in each direct subfolder of the folder above.
                        // Top-level files and deeper levels are not counted. If the folder does
                        // not exist, the count stays 0.
                        pendingFiles = Directory.GetDirectories(printPath)
                            .SelectMany(dir => Directory.GetFiles(dir, "*.pdf"))
                            .Count();
                    }
                    
                    Log.Warning("PrintService läuft nicht! {PendingFiles} Dateien warten auf Druck. Starte PrintService neu...", pendingFiles);

                    var startInfo = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = _printServicePath,
                        UseShellExecute = true,
                        WorkingDirectory = Path.GetDirectoryName(_printServicePath)
                    };

                    // The restarted process is started with the same settings as in
                    // StartPrintService. The autostart entry is not checked again here.
                    using var process = System.Diagnostics.Process.Start(startInfo);
                    if (process != null)
                    {
                        Log.Information("PrintService erfolgreich neu gestartet: {Path}", _printServicePath);
                    }
                    else
                    {
                        Log.Error("PrintService konnte nicht gestartet werden");
                    }
                }
                finally
                {
                    foreach (var p in processes) p?.Dispose();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Fehler beim Überprüfen/Starten des PrintService");
            }
        }

        /// <summary>
        /// Findet den Pfad zur PrintService-Datei.
        /// </summary>
        /// <returns>PrintService-Pfad oder null falls nicht gefunden</returns>
        private string? FindPrintServicePath()
        {
            // Try to find PrintService in same directory as service
            string entryDir = Path.GetDirectoryName(Assembly.GetEntryAssembly()?.Location ?? AppDomain.CurrentDomain.BaseDirectory) ?? AppDomain.CurrentDomain.BaseDirectory;
            // Search order: the AnhangExporter.PrintService folder beside the entry folder, then
            // Program Files (x86), then Program Files. The first existing executable wins.
            string outputPath;
            
            // Relative path from AnhangExporter.Service/bin/...
            if (entryDir.EndsWith("AnhangExporter"))
            {
                // We're in the root directory
                outputPath = Path.Combine(Directory.GetParent(entryDir)?.FullName ?? "", "AnhangExporter.PrintService", "AnhangExporter.PrintService.exe");
                if (File.Exists(outputPath))
                {
                    return outputPath;
                }
            }
            else
            {
                // We're in a subdirectory, go up
                outputPath = Path.Combine(entryDir, "..", "AnhangExporter.PrintService", "AnhangExporter.PrintService.exe");
                if (File.Exists(outputPath))
                {
                    return outputPath;
                }
            }

            // Try Program Files (x86)
            var x86ServicePath = Path.Combine([Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Ixnotor Deutschland GmbH", "AnhangExporter", "AnhangExporter.PrintService", "AnhangExporter.PrintService.exe"]);
            if (File.Exists(x86ServicePath))
            {
                return x86ServicePath;
            }

            // Try Program Files (x64)
            var x64ServicePath = Path.Combine([Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Ixnotor Deutschland GmbH", "AnhangExporter", "AnhangExporter.PrintService", "AnhangExporter.PrintService.exe"]);
            if (File.Exists(x64ServicePath))
            {
                return x64ServicePath;
            }
            
            // The warnings list the locations that were tried. The first entry is always shown in
            // the "entry folder\.." form.
            Log.Warning("PrintService nicht gefunden. Überprüfte Pfade:");
            Log.Warning("1. Relativer Pfad: {RelPath}", Path.Combine(entryDir, "..", "AnhangExporter.PrintService", "AnhangExporter.PrintService.exe"));
            Log.Warning("2. Program Files (x86): {X86Path}", Path.Combine([Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Ixnotor Deutschland GmbH", "AnhangExporter", "AnhangExporter.PrintService", "AnhangExporter.PrintService.exe"]));
            Log.Warning("3. Program Files: {X64Path}", Path.Combine([Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Ixnotor Deutschland GmbH", "AnhangExporter", "AnhangExporter.PrintService", "AnhangExporter.PrintService.exe"]));
            
            // Null tells both callers to skip starting the print process.
            return null;
        }
        #endregion
        #endregion
    }
}
