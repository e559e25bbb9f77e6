/*
 * Traces timings per scenario at Debug level. The first call for a scenario starts a stopwatch
 * kept in a shared concurrent dictionary, and each later call, from any thread, reports
 * milliseconds since then.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.util
{
    /// <summary>
    /// Timings of a scenario, written to the trace: each point is measured from the scenario's
    /// first point.
    /// </summary>
    public static class PerformanceMeasurement
    {
        public enum MeasurementScenario
        {
            StartSessionAsync
        }

        private static readonly ConcurrentDictionary<MeasurementScenario, Stopwatch> Watches = new ConcurrentDictionary<MeasurementScenario, Stopwatch>();

        private static long Elapsed(MeasurementScenario scenario)
        {
            // The first call stores a started watch and reads about 0 ms. Nothing here resets or
            // removes it, so each later point counts from that start.
            return Watches.GetOrAdd(scenario, _ => Stopwatch.StartNew()).ElapsedMilliseconds;
        }

        public static void LogToMeasurement(MeasurementScenario scenario, string text)
        {
            Log.Debug("[", scenario, " +", Elapsed(scenario), " ms] ", text);
        }

        public static void CreateInterimMeasurePoint(MeasurementScenario scenario, string text)
        {
            Log.Debug("[", scenario, "] ", text, ": ", Elapsed(scenario), " ms");
        }
    }
}
