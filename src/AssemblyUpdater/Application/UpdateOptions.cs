/*
 * The update verb: rewrites an assembly's references to moved and renamed APIs.
 */
using CommandLine;

namespace AssemblyUpdater.Application
{
    [Verb("update", HelpText = "Update an assembly's references to moved or renamed APIs.")]
    public class UpdateOptions : AssemblyOptions
    {
        [Option("timestamp", HelpText = "Start time of the caller, in DateTime ticks.")]
        public long TimeStamp { get; set; }
    }
}
