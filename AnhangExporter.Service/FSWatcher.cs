/*
 * Polls one directory on a background thread and raises FileCreated for each path that shows up
 * between two successful scans. Start launches CheckThread with a token taken from the shared
 * cancellation source, and Stop cancels that source. IndexFiles returns a success flag with the
 * current file set. It shares _lastScanFailed with LogScanFailure, so an outage is logged once
 * when it begins and once when the directory becomes readable again. A failed scan never replaces
 * the last good index.
 */
using Serilog;
using Serilog.Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace AnhangExporter.Service
{
    public class FSWatcher
    {
        public event FileSystemEventHandler FileCreated;

        public const int DefaultPollIntervalMs = 2000;

        /// <summary>
        /// Volatile because the watcher thread writes it and other threads read it through
        /// IsRunning.
        /// </summary>
        private volatile bool _isRunning = false;
        public bool IsRunning => _isRunning;
        private string _directory;
        /// <summary>
        /// Start reads the token from this source. Once Stop has cancelled it, calling Start again
        /// on the same source makes the loop exit at once, because the token stays cancelled.
        /// </summary>
        public CancellationTokenSource _cancellationTokenSource { get; set; } = new CancellationTokenSource();
        private Thread _backgroundThread;
        private readonly Logger _log;
        private readonly int _pollIntervalMs;
        private bool _lastScanFailed = false;

        public FSWatcher(string directory, Logger log = null, int pollIntervalMs = DefaultPollIntervalMs)
        {
            _directory = directory;
            _log = log;
            // A poll interval that is not positive falls back to the default: 0 or -5 become 2000
            // ms, while 500 stays 500 ms.
            _pollIntervalMs = pollIntervalMs > 0 ? pollIntervalMs : DefaultPollIntervalMs;
        }

        public void Start()
        {
            var token = _cancellationTokenSource.Token;
            // The token is captured here, so assigning a new source to the property later does not
            // affect a thread that is already running.
            _backgroundThread = new Thread(() => CheckThread(token));
            // Marked as a background thread so it does not keep the process alive on shutdown.
            _backgroundThread.IsBackground = true;
            _backgroundThread.Start();
        }

        public void Stop()
        {
            _cancellationTokenSource.Cancel();
        }

        public void CheckThread(CancellationToken token)
        {
            _isRunning = true;

            // If this first scan fails, hasBaseline stays false. The first later successful scan
            // then only sets the baseline, so files already present at that point are never
            // reported.
            var (baseOk, previousFiles) = IndexFiles();
            bool hasBaseline = baseOk;

            while (!token.IsCancellationRequested)
            {
                try
                {
                    token.ThrowIfCancellationRequested();

                    var (scanOk, currentFiles) = IndexFiles();
                    // On failure, previousFiles is kept. When a baseline exists, files added
                    // during the outage are reported once scanning works again.
                    if (!scanOk)
                    {
                        // Scan fehlgeschlagen: Verzeichnis vorerst nicht lesbar.
                        // Kein Soll-Ist-Vergleich mit negativem Ergebnis — der
                        // vorhandene Datei-Index bleibt erhalten.
                        Thread.Sleep(_pollIntervalMs);
                        continue;
                    }

                    if (!hasBaseline)
                    {
                        // Initialer Erfolg nach vorhandenen Fehlern: Basis etablieren,
                        // noch keine Ereignisse erzeugen.
                        previousFiles = currentFiles;
                        hasBaseline = true;
                        _log?.Information($"FSWatcher: Basis-Index für {_directory} aufgebaut ({currentFiles.Count} Dateien)");
                        Thread.Sleep(_pollIntervalMs);
                        continue;
                    }

                    // The event set is the current scan minus the previous one. With previous
                    // {a,b} and current {b,c}, only c raises an event; the removed a raises
                    // nothing.
                    var filesNew = new HashSet<string>(currentFiles);
                    filesNew.ExceptWith(previousFiles);

                    if (filesNew.Count > 0)
                    {
                        foreach (var file in filesNew)
                        {
                            // Handlers run synchronously on the watcher thread. If one throws, the
                            // generic catch logs it and previousFiles is not advanced, so the next
                            // cycle raises the same files again.
                            FileCreated?.Invoke(this, new FileSystemEventArgs(WatcherChangeTypes.Created, file, Path.GetFileName(file)));
                        }
                    }

                    // The index advances only after every event of this cycle has been raised.
                    previousFiles = currentFiles;
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    _log?.Error(ex, "FSWatcher Fehler in " + _directory + ": " + ex.Message);
                }

                // Thread.Sleep does not watch the token, so a Stop is noticed up to one interval
                // later.
                Thread.Sleep(_pollIntervalMs);
            }

            // Reached only after the loop ends on cancellation, so IsRunning turns false after
            // Stop.
            _isRunning = false;
        }

        private (bool Ok, HashSet<string> Files) IndexFiles()
        {
            try
            {
                // Directory.GetFiles without a search option lists top-level files only, as paths
                // built from _directory.
                var files = new HashSet<string>(Directory.GetFiles(_directory));

                if (_lastScanFailed)
                {
                    _log?.Information($"FSWatcher: {_directory} ist wieder lesbar ({files.Count} Dateien)");
                    _lastScanFailed = false;
                }

                return (true, files);
            }
            catch (UnauthorizedAccessException ex)
            {
                LogScanFailure(ex, "FSWatcher: Zugriff verweigert auf " + _directory);
            }
            catch (IOException ex)
            {
                LogScanFailure(ex, "FSWatcher: IO-Fehler beim Zugriff auf " + _directory);
            }
            catch (Exception ex)
            {
                LogScanFailure(ex, "FSWatcher: Fehler beim Indexieren von " + _directory);
            }

            // The empty set is a placeholder; callers ignore it because the flag is false.
            return (false, new HashSet<string>());
        }

        private void LogScanFailure(Exception ex, string message)
        {
            // Only the first failure of a streak is logged, even if later failures throw a
            // different exception type. IndexFiles clears the flag on the next success.
            if (_lastScanFailed)
            {
                // Dasselbe Problem nicht bei jedem Zyklus erneut loggen.
                return;
            }
            _lastScanFailed = true;
            _log?.Error(ex, message + ": " + ex.Message + ". Der bisherige Datei-Index bleibt erhalten.");
        }
    }
}
