using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace AnhangExporter.Service
{
    public class FSWatcher
    {
        /// <summary>
        /// Cancellation Token
        /// </summary>
        public CancellationTokenSource _cancellationTokenSource { get; set; } = new CancellationTokenSource();

        public event FileSystemEventHandler FileCreated;

        private string _directory;
        private Thread _backgroundThread;
        public bool IsRunning { get; private set; }
        public FSWatcher(string directory)
        {
            _directory = directory;
        }

        public void Start()
        {
            var token = _cancellationTokenSource.Token;
            _backgroundThread = new Thread(() => CheckThread(token));
            _backgroundThread.IsBackground = true;
            _backgroundThread.Start();
        }

        public void Stop()
        {
            _cancellationTokenSource.Cancel();
        }

        public void CheckThread(CancellationToken token)
        {
            IsRunning = true;
            var vorhandene_dateien = IndexFiles();
            while (!token.IsCancellationRequested)
            {
                try
                {
                    token.ThrowIfCancellationRequested();
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                var neue_dateien = IndexFiles();
                var diffs = new HashSet<string>(neue_dateien);
                diffs.ExceptWith(vorhandene_dateien);
                if (diffs.Count > 0)
                {
                    foreach (var diff in diffs)
                    {
                        FileCreated?.Invoke(this, new FileSystemEventArgs(WatcherChangeTypes.Created, diff, Path.GetFileName(diff)));
                    }
                }
                vorhandene_dateien = neue_dateien;
                Thread.Sleep(10);
            }
            IsRunning = false;
        }

        private HashSet<string> IndexFiles()
        {
            return Directory.GetFiles(_directory).ToHashSet();
        }
    }
}
