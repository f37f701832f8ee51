/*
 * Static logging front end that passes formatted messages to System.Diagnostics tracing, filtered
 * by one shared TraceSwitch.
 */
using System;
using System.Diagnostics;
using Landedex.BuildAgent.Infrastructure;
using Landedex.Utilities;

namespace Landedex.BuildAgent
{
    public static class Log
    {
        /// <summary>
        /// The level comes from the "Log" switch in application configuration; without one the
        /// switch is Off and nothing is written. Error needs level Error or higher, Warning needs
        /// Warning or higher, and Info needs Info or Verbose.
        /// </summary>
        private static TraceSwitch logSeverity = new TraceSwitch("Log", "General trace switch");
        public static void Error(string message, params object[] args)
        {
            // Any exception from tracing, such as a FormatException when args do not fit the
            // placeholders in message, is swallowed here.
            try
            {
                if (logSeverity.TraceError)
                {
                    Trace.TraceError(message, args);
                }
            }
            catch (Exception)
            {
            }
        }
        public static void Info(string message, params object[] args)
        {
            try
            {
                if (logSeverity.TraceInfo)
                {
                    Trace.TraceInformation(message, args);
                }
            }
            catch (Exception)
            {
            }
        }
        public static void Warning(string message, params object[] args)
        {
            try
            {
                if (logSeverity.TraceWarning)
                {
                    Trace.TraceWarning(message, args);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
