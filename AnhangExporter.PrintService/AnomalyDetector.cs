/*
 * Keeps the last 100 numeric values per event type and checks each window once a minute for
 * outliers and level shifts, logging any findings as warnings. Callers feed values through
 * RecordEvent, which creates a tracker the first time an event type appears. A timer on a
 * thread-pool thread reads every tracker, so each tracker locks its queue.
 */
using System.Collections.Concurrent;
using Serilog;

namespace AnhangExporter.PrintService;

/// <summary>
/// Detect anomalies in print operations using statistical analysis.
/// </summary>
public class AnomalyDetector : IDisposable
{
    private readonly ConcurrentDictionary<string, AnomalyTracker> trackers;
    private readonly System.Threading.Timer detectionTimer;

    public AnomalyDetector()
    {
        trackers = new();
        // The first check runs one minute after construction, then every minute until Dispose.
        detectionTimer = new System.Threading.Timer(DetectAnomalies, null,
            TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
    }

    public void RecordEvent(string eventType, double value)
    {
        // Under a race, GetOrAdd may call the factory twice, but only one tracker is kept per
        // event type.
        var tracker = trackers.GetOrAdd(eventType, _ => new AnomalyTracker(eventType));
        tracker.RecordValue(value);
    }

    private void DetectAnomalies(object? state)
    {
        foreach (var tracker in trackers.Values)
        {
            var anomalies = tracker.DetectAnomalies();
            if (anomalies.Any())
            {
                Log.Warning("Anomalies detected for {EventType}: {Anomalies}",
                    tracker.EventType, string.Join(", ", anomalies));
            }
        }
    }

    private class AnomalyTracker
    {
        public string EventType { get; }
        private readonly Queue<double> recentValues;
        private readonly int windowSize = 100;

        public AnomalyTracker(string eventType)
        {
            EventType = eventType;
            recentValues = new Queue<double>();
        }

        public void RecordValue(double value)
        {
            lock (recentValues)
            {
                recentValues.Enqueue(value);
                if (recentValues.Count > windowSize) recentValues.Dequeue();
            }
        }

        public List<string> DetectAnomalies()
        {
            var anomalies = new List<string>();
            lock (recentValues)
            {
                // With fewer than 10 values, no findings are reported.
                if (recentValues.Count < 10) return anomalies;

                var values = recentValues.ToArray();
                var mean = values.Average();
                var stdDev = Math.Sqrt(values.Select(v => Math.Pow(v - mean, 2)).Average());
                var lastValue = values.Last();

                // E.g. mean 10, standard deviation 2 and last value 17 give z = 3.5, which is
                // flagged; the 0.0001 keeps a constant window from dividing by zero.
                var zScore = Math.Abs((lastValue - mean) / (stdDev + 0.0001));
                if (zScore > 3)
                {
                    anomalies.Add($"Z-score anomaly: {zScore:F2} (value: {lastValue:F2})");
                }

                // The window splits at Length / 2: with 11 values, the older part has 5 and the
                // newer 6. An older average of 10 and a newer one of 16 give 0.6, which is above
                // the 0.5 threshold.
                var recentAvg = values.Skip(values.Length / 2).Average();
                var oldAvg = values.Take(values.Length / 2).Average();
                var trendChange = Math.Abs(recentAvg - oldAvg) / (oldAvg + 0.0001);
                if (trendChange > 0.5)
                {
                    anomalies.Add($"Trend change: {trendChange:P} increase");
                }
            }
            return anomalies;
        }
    }

    public void Dispose()
    {
        detectionTimer?.Dispose();
    }
}
