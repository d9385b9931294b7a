using System;
using System.Collections.Generic;
using System.Globalization;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using SqlServerStandIn;
using Xunit;

// The tests share the static DirectSql._logger, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mirinex.Tests
{
    /// <summary>
    /// The SQL Server stand-in, started once in-process on a free loopback port.
    /// </summary>
    static class StandIn
    {
        static readonly TdsServer Server = new TdsServer(0);

        public static string Cs => "Server=127.0.0.1," + Server.Port + ";User ID=sa;Password=any;Encrypt=False";
    }

    /// <summary>
    /// Collects what is logged through DirectSql._logger until it is disposed.
    /// </summary>
    sealed class CapturedLog : ILogEventSink, IDisposable
    {
        public readonly List<LogEvent> Events = new List<LogEvent>();

        public CapturedLog()
        {
            DirectSql._logger = new LoggerConfiguration().WriteTo.Sink(this).CreateLogger();
        }

        public void Emit(LogEvent logEvent) => Events.Add(logEvent);

        public void Dispose() => DirectSql._logger = null;
    }

    /// <summary>
    /// Runs the current thread under another culture until it is disposed.
    /// </summary>
    sealed class InCulture : IDisposable
    {
        readonly CultureInfo previous = CultureInfo.CurrentCulture;

        public InCulture(string name)
        {
            CultureInfo.CurrentCulture = new CultureInfo(name);
        }

        public void Dispose() => CultureInfo.CurrentCulture = previous;
    }
}
