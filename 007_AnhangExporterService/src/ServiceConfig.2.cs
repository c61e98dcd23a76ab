namespace AnhangExporter.Service
{
    public class ServiceConfig
    {
        public int WorkerCount { get; set; } = 1;
        public int LockedRepetitions { get; set; } = 200;
        public int LockedTimeout { get; set; } = 100;
        public bool ShowBacklog { get; set; } = false;
    }
}
