/*
 * Stand-in for the APIUpdater.Framework library: writes log lines at or above a threshold to
 * standard output.
 */
using System;

namespace APIUpdater.Framework.Log
{
    public class ConsoleUpdateListener
    {
        readonly LogLevel threshold;
        readonly string name;

        public ConsoleUpdateListener(LogLevel threshold, string name)
        {
            this.threshold = threshold;
            this.name = name;
        }

        public void Log(LogLevel level, string format, params object[] args)
        {
            if (level < threshold)
                return;
            var message = args.Length > 0 ? string.Format(format, args) : format;
            Console.WriteLine($"[{name}] {level}: {message}");
        }
    }
}
