namespace AnhangExporter.Service
{
    /// <summary>
    /// Bound from the "ServiceConfig" section. Missing keys keep these defaults, for example 200
    /// retries × 100 ms ≈ 20 s for a locked file.
    /// </summary>
    public class ServiceConfig
    {
        /// Anzahl paralleler Export-Worker.
        public int WorkerCount { get; set; } = 1;
        /// Anzahl der Wiederholungen bei einer gesperrten Datei.
        public int LockedRepetitions { get; set; } = 200;
        /// Wartezeit in Millisekunden zwischen den Wiederholungsversuchen.
        public int LockedTimeout { get; set; } = 100;
        /// Poll-Intervall in Millisekunden für die Verzeichnisüberwachung.
        public int WatcherPollIntervalMs { get; set; } = 2000;
        public bool ShowBacklog { get; set; }
    }
}
