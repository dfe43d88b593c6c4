/*
 * Hands out loggers through a process-wide LogManager: LoggerLocator.GetLogger makes a new
 * TraceLogger on each call, named by the type's full name. Each level then writes one Trace line
 * whose category is the level and that name.
 */
using System;
using System.Diagnostics;

namespace gov.va.med.vbecs.Common.Log
{
    public interface ILogger
    {
        void Debug(string message);
        void Warn(string message);
        void Error(string message);
    }

    public class LogManager
    {
        private static readonly LogManager _instance = new LogManager();

        public static LogManager Instance()
        {
            return _instance;
        }

        public LoggerLocator LoggerLocator { get; } = new LoggerLocator();
    }

    public class LoggerLocator
    {
        public ILogger GetLogger(Type type)
        {
            // Loggers keep no state but the name, so two made for the same type write exactly
            // alike.
            return new TraceLogger(type.FullName);
        }
    }

    /// <summary>
    /// Writes to System.Diagnostics.Trace, whose listeners the program's .config file chooses.
    /// </summary>
    internal class TraceLogger : ILogger
    {
        private readonly string _name;

        public TraceLogger(string name)
        {
            _name = name;
        }

        /// <summary>
        /// Trace.WriteLine(message, category) puts the category before the message with a colon,
        /// e.g. "DEBUG Ns.Type: text".
        /// </summary>
        public void Debug(string message) => Trace.WriteLine(message, "DEBUG " + _name);
        public void Warn(string message) => Trace.WriteLine(message, "WARN " + _name);
        public void Error(string message) => Trace.WriteLine(message, "ERROR " + _name);
    }
}
