/*
 * The check verb: tells whether an assembly publishes updater configurations.
 */
using CommandLine;

namespace AssemblyUpdater.Application
{
    /// <summary>
    /// The tests expect 10 for a MovedFrom type or a "(UnityUpgradable) -&gt; Name" Obsolete
    /// member, 0 for neither, and 131 for a missing file.
    /// </summary>
    [Verb("check", HelpText = "Exit with 10 when an assembly publishes updater configurations.")]
    public class CheckUpdaterConfigOptions
    {
        [Option('a', "assembly", Required = true, HelpText = "Path of the assembly to check.")]
        public string Assembly { get; set; }

        [Option("timestamp", HelpText = "Start time of the caller, in DateTime ticks.")]
        public long TimeStamp { get; set; }
    }
}
