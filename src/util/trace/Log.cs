using System;
using System.Text;
using com.sap.nw.nwbc.util.trace.ambit;

namespace com.sap.nw.nwbc.util.trace
{
    /// <summary>
    /// Trace levels, ordered so that a smaller value means a less verbose trace.
    /// </summary>
    public enum TraceLevels
    {
        Off = 0,
        Error = 1,
        Warning = 2,
        Debug = 3,
        Verbose = 4
    }

    public static class LogInfrastructure
    {
        /// <summary>
        /// The level in force; read from the environment variable WELLAVEX_TRACE_LEVEL (a number
        /// or a level name), Debug when it is absent.
        /// </summary>
        public static TraceLevels TraceLevel { get; } = ReadTraceLevel();

        private static TraceLevels ReadTraceLevel()
        {
            return Enum.TryParse(Environment.GetEnvironmentVariable("WELLAVEX_TRACE_LEVEL"), true, out TraceLevels level)
                ? level : TraceLevels.Debug;
        }

        internal static void Write(string ambit, TraceLevels level, object[] pieces)
        {
            if (level > TraceLevel)
            {
                return;
            }

            var text = new StringBuilder();
            foreach (var piece in pieces)
            {
                text.Append(piece);
            }

            var logger = NLog.LogManager.GetLogger(ambit);
            switch (level)
            {
                case TraceLevels.Error: logger.Error(text.ToString()); break;
                case TraceLevels.Warning: logger.Warn(text.ToString()); break;
                case TraceLevels.Debug: logger.Debug(text.ToString()); break;
                default: logger.Trace(text.ToString()); break;
            }
        }
    }

    /// <summary>
    /// Trace of the component; the pieces of a line are concatenated, never formatted.
    /// </summary>
    public static class Log
    {
        public static void Debug(params object[] pieces) { Log<Ambits.WellaVex>.Debug(pieces); }
        public static void Verbose(params object[] pieces) { Log<Ambits.WellaVex>.Verbose(pieces); }
        public static void Warn(params object[] pieces) { Log<Ambits.WellaVex>.Warn(pieces); }
        public static void Error(params object[] pieces) { Log<Ambits.WellaVex>.Error(pieces); }
        public static void LogException(Exception e, string context = null) { Log<Ambits.WellaVex>.LogException(e, context); }
    }

    /// <summary>
    /// Trace of one ambit, named by its marker class.
    /// </summary>
    public static class Log<TAmbit>
    {
        private static readonly string Ambit = typeof(TAmbit).Name;

        public static void Debug(params object[] pieces) { LogInfrastructure.Write(Ambit, TraceLevels.Debug, pieces); }
        public static void Verbose(params object[] pieces) { LogInfrastructure.Write(Ambit, TraceLevels.Verbose, pieces); }
        public static void Warn(params object[] pieces) { LogInfrastructure.Write(Ambit, TraceLevels.Warning, pieces); }
        public static void Error(params object[] pieces) { LogInfrastructure.Write(Ambit, TraceLevels.Error, pieces); }

        public static void LogException(Exception e, string context = null)
        {
            Error(context, context != null ? ": " : null, e);
        }
    }
}
