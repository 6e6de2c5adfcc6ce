/*
 * Writes timed events as semicolon-separated rows to a CSV file through its own log4net
 * repository, which is separate from the application's other logging. The constructor creates the
 * repository and the file, then writes the header row. StartEvent returns a token, and disposing
 * that token records one row with the event name and its Unix start and end times in whole
 * seconds. Dispose shuts the repository down. The empty variant hands out null tokens, so nothing
 * is measured.
 */
using System;
using System.IO;
using System.Reflection;

using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using log4net.Repository;

namespace Eltador.ViewModels.AutoQaPerformance
{
    public sealed class AutoQaPerformanceLogger : IAutoQaPerformanceLogger, IDisposable
    {
        private class AutoQaPerformanceEvent : IDisposable
        {
            private string _name;
            private Action<string, long, long> _endEvent;
            private readonly long _start;

            public AutoQaPerformanceEvent(string name, Action<string, long, long> endEvent)
            {
                _name = name;
                _endEvent = endEvent;
                // Time is kept in whole seconds, so an event shorter than one second can log equal
                // start and end values.
                _start = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            }

            public void Dispose()
            {
                _endEvent(_name, _start, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            }
        }

        private const string FileLogPattern = "%message%newline";

        private const char Delimiter = ';';

        /// <summary>
        /// This counter is static, so numbering continues across every instance in the process, and
        /// each started event takes the next number.
        /// </summary>
        private static ulong _eventId;

        private readonly ILoggerRepository _repository;
        private readonly ILog _log;

        /// <summary>
        /// The file name joins the repository name, assembly version, start time and process id, so
        /// separate runs get separate files in a folder named after the repository.
        /// </summary>
        public AutoQaPerformanceLogger(IApplicationDirectories applicationDirectories)
        {
            // repository
            _repository = LogManager.CreateRepository("AutoQaPerformance");

            // version
            string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();

            // timestamp
            string timestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");

            // process
            int pid = Environment.ProcessId;

            // folder
            var folder = Path.Combine(applicationDirectories.Logs, _repository.Name);

            // appender
            var fileAppender =
                new FileAppender()
                {
                    Layout = new PatternLayout(FileLogPattern),
                    File = Path.Combine(folder, $"{_repository.Name}_{version}_{timestamp}_{pid}.csv")
                };

            // configuration
            BasicConfigurator.Configure(_repository, fileAppender);
            fileAppender.ActivateOptions();

            // logger
            _log = LogManager.GetLogger(_repository.Name, _repository.Name);
            // The header row goes first so that the columns of every later row are named.
            _log.Info($"EventName{Delimiter}StartTimestamp{Delimiter}EndTimestamp");
        }

        public IDisposable StartEvent(string eventName)
        {
            // For example, calling StartEvent("Load") twice gives the names "Load 1" and "Load 2".
            return new AutoQaPerformanceEvent($"{eventName} {++_eventId}", EndEvent);
        }

        private void EndEvent(string eventName, long startTimestamp, long endTimestamp)
        {
            // Semicolons in the name become underscores so the row keeps three columns; "a;b 3" is
            // logged as "a_b 3;100;102".
            _log.Info($"{eventName.Replace(Delimiter, '_')}{Delimiter}{startTimestamp}{Delimiter}{endTimestamp}");
        }

        public void Dispose()
        {
            _repository?.Shutdown();
        }
    }

    public class EmptyAutoQaPerformanceLogger : IAutoQaPerformanceLogger
    {
        public IDisposable StartEvent(string eventName)
        {
            // A using statement accepts null and skips disposal, so callers need no null check.
            return null;
        }
    }
}
