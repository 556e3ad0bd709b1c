using Serilog;
using Serilog.Events;
using System;
using System.Collections.Generic;

namespace CydeRex
{
    /// <summary>
    /// Parses the command line and sets up Serilog's static Log on the console for the life of the run.
    /// </summary>
    internal class ConsoleApp : IDisposable
    {
        public CommandLineParser CommandLineParser { get; }

        public ConsoleApp(string[] args, bool flag)
        {
            CommandLineParser = new CommandLineParser(args);
            Log.Logger = NewLogger();
        }

        internal static Serilog.Core.Logger NewLogger()
        {
            return new LoggerConfiguration().MinimumLevel.Debug().WriteTo.Console().CreateLogger();
        }

        public void Dispose()
        {
            Log.CloseAndFlush();
        }
    }

    /// <summary>
    /// "-x value" gives Params["x"] == "value"; a switch with no value, such as "-?", has an empty value.
    /// </summary>
    internal class CommandLineParser
    {
        public Dictionary<string, string> Params { get; } = new Dictionary<string, string>();

        public CommandLineParser(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (!args[i].StartsWith("-"))
                    continue;
                bool hasValue = i + 1 < args.Length && !args[i + 1].StartsWith("-");
                Params[args[i].Substring(1)] = hasValue ? args[++i] : "";
            }
        }
    }

    internal static class ExceptionHandler
    {
        /// <summary>
        /// Main calls this after ConsoleApp has closed the static Log, so it writes through a console
        /// logger of its own.
        /// </summary>
        public static void Handle(Exception e, string message, LogEventLevel level)
        {
            using (Serilog.Core.Logger log = ConsoleApp.NewLogger())
            {
                log.Write(level, e, "{Message:l}", message ?? e.Message);
            }
        }
    }
}
