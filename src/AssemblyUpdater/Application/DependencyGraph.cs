/*
 * The dependency-graph verb: shows a stored dependency graph.
 */
using CommandLine;

namespace AssemblyUpdater.Application
{
    [Verb("dependency-graph", HelpText = "Show a stored dependency graph.")]
    public class DependencyGraph
    {
        [Option('i', "input", Required = true, HelpText = "Path of the dependency graph file.")]
        public string Input { get; set; }

        /// <summary>
        /// With this flag set, the tests expect only the entries whose status includes
        /// PublishesUpdaterConfigurations to be printed.
        /// </summary>
        [Option("exclude-non-update-configs", HelpText = "Show only assemblies that publish updater configurations.")]
        public bool ExcludeNonUpdateConfigs { get; set; }
    }
}
