/*
 * The state shared by the updater steps: the assembly being updated, held wholly in memory so that
 * it may be written over its own file, and the settings and results of the run.
 */
using System.IO;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Log;
using APIUpdater.Framework.Util;
using Mono.Cecil;

namespace AssemblyUpdater.Core
{
    public class AssemblyUpdaterContext
    {
        public AssemblyDefinition Assembly { get; private set; }
        public string AssemblyPath { get; private set; }
        public string[] SearchPaths { get; private set; }
        public ConsoleUpdateListener Listener { get; private set; }
        public UpdaterMode Mode { get; private set; }
        public ConfigurationProvider Configuration { get; set; }
        /// <summary>
        /// A step sets Cancel to stop the pipeline before any later step, and in that case no
        /// post-processing pass runs.
        /// </summary>
        public bool Cancel { get; set; }
        /// <summary>
        /// Steps set RequireUpdate whenever a rule matches, in every mode, even when nothing is
        /// changed outside Apply mode.
        /// </summary>
        public bool RequireUpdate { get; set; }

        public static AssemblyUpdaterContext From(string assemblyPath, string[] searchPaths, UpdaterMode mode, ConsoleUpdateListener listener)
        {
            var resolver = new DefaultAssemblyResolver();
            // The assembly's own folder is appended after the given folders, so sibling assemblies
            // beside it resolve too; Append yields a new sequence and leaves searchPaths
            // unchanged.
            foreach (var path in searchPaths.Append(Path.GetDirectoryName(Path.GetFullPath(assemblyPath))))
                resolver.AddSearchDirectory(path);

            var parameters = new ReaderParameters { AssemblyResolver = resolver };
            // HasRelatedDebugSymbolsFile looks for a .pdb with the same base name, e.g. Client.dll
            // beside Client.pdb.
            if (assemblyPath.HasRelatedDebugSymbolsFile())
            {
                parameters.ReadSymbols = true;
                // The symbols are also read into memory, so the .pdb file is not held open while
                // the assembly is processed.
                parameters.SymbolStream = new MemoryStream(File.ReadAllBytes(Path.ChangeExtension(assemblyPath, ".pdb")));
            }

            return new AssemblyUpdaterContext
            {
                Assembly = AssemblyDefinition.ReadAssembly(new MemoryStream(File.ReadAllBytes(assemblyPath)), parameters),
                AssemblyPath = assemblyPath,
                SearchPaths = searchPaths,
                Listener = listener,
                Mode = mode
            };
        }
    }
}
