/*
 * Command-line options shared by the verbs that update an assembly.
 */
using System.Collections.Generic;
using CommandLine;

namespace AssemblyUpdater.Application
{
    /// <summary>
    /// Holds the options shared by the verbs that update an assembly; UpdateOptions derives from it
    /// and adds only the timestamp.
    /// </summary>
    public class AssemblyOptions
    {
        [Option('a', "assembly", Required = true, HelpText = "Path of the assembly to update.")]
        public string Assembly { get; set; }

        /// <summary>
        /// This option has no Separator, so the whole comma-separated text arrives as one string,
        /// unlike ConfigurationProviders below.
        /// </summary>
        [Option('s', "search-path", Required = true, HelpText = "Comma-separated folders in which referenced assemblies are looked up.")]
        public string AssemblySearchFolders { get; set; }

        /// <summary>
        /// The tests expect exit code 131 when this file does not exist beforehand.
        /// </summary>
        [Option('o', "output", Required = true, HelpText = "Existing file to which the updated assembly is written.")]
        public string OutputPath { get; set; }

        [Option("api-version", Required = true, HelpText = "API version stamped on the updated assembly.")]
        public string APIVersion { get; set; }

        /// <summary>
        /// A provider counts only when its file name without extension equals the name of one of
        /// the assembly's references, e.g. "Api.dll" for a reference to "Api".
        /// </summary>
        [Option("config-providers", Separator = ',', HelpText = "Comma-separated assemblies that publish updater configurations.")]
        public IEnumerable<string> ConfigurationProviders { get; set; }
    }
}
