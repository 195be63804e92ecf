/*
 * Parses one of three verbs from the command line, runs the matching handler and returns a
 * ReturnValues code as the process exit status. The update verb builds an AssemblyUpdaterContext
 * and skips all work when the assembly is judged up to date. Otherwise it derives a configuration
 * provider from referenced assemblies with updated APIs and runs the updater pipeline. Only if
 * changes are required does it stamp a UnityAPICompatibilityVersionAttribute and write the
 * assembly to the output path. The check verb scans raw metadata with System.Reflection.Metadata
 * instead of Cecil, and one console logger built from an environment variable is shared by every
 * verb.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using AssemblyUpdater.Extensions;
using AssemblyUpdater.Core;
using Mono.Cecil;
using Mono.Cecil.Rocks;
using UnityEditor.Scripting.APIUpdater;
using APIUpdater.Framework;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Log;
using APIUpdater.Framework.Util;
using CommandLine;
using CustomAttribute = Mono.Cecil.CustomAttribute;
using AssemblyDefinition = Mono.Cecil.AssemblyDefinition;
using MetadataKind = System.Reflection.Metadata.MetadataKind;

namespace AssemblyUpdater.Application
{
    public class Program
    {
        public static int Main(string[] args)
        {
            try
            {
                // Created before parsing so every verb logs with the same threshold taken from the
                // environment.
                var logger = ConsoleListener();

                // Defaults to Success; the callback for whichever verb parsed overwrites it, and
                // Main returns whatever value it ends with.
                var returnValue = (int) ReturnValues.Success;
                // Help and usage text go to standard output; a failed parse only sets the status
                // code below.
                var parser = new Parser(p => p.HelpWriter = Console.Out);
                parser.ParseArguments<UpdateOptions, CheckUpdaterConfigOptions, DependencyGraph>(args)
                      .WithParsed<UpdateOptions>(o =>
                      {
                          LogStartupTime(logger, o.TimeStamp);

                          var context = AssemblyUpdaterContext.From(o.Assembly,
                              SearchPathsFrom(o), UpdaterMode.Apply, logger);
                          // An assembly judged up to date returns 9 without the output file being
                          // opened or written.
                          if (AssemblyIsUpToDate(context, o.APIVersion,
                              o.ConfigurationProviders))
                          {
                              returnValue = (int) ReturnValues.UpToDate;
                          }
                          else returnValue = UpdateAssembly(o, context);
                      })
                      .WithParsed<CheckUpdaterConfigOptions>(o =>
                      {
                          LogStartupTime(logger, o.TimeStamp);
                          logger.Log(LogLevel.Debug,
                              $"Checking assembly '{o.Assembly}' for updater configurations.");
                          returnValue = AssemblyPublishesUpdaterConfigs(logger, o.Assembly);
                      })
                      .WithParsed<DependencyGraph>(o =>
                      {
                          logger.Log(LogLevel.Debug,
                              $"Showing dependency graph stored in '{o.Input}'.");
                          returnValue = ShowDependencyGraph(o.Input, o.ExcludeNonUpdateConfigs);
                      })
                      .WithNotParsed(errs => { returnValue = (int) ReturnValues.InvalidCommandLine; });

                return returnValue;
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine(exception);
                // Any exception escaping a handler, such as a missing output file or no
                // UnityEngine.dll on the search paths, ends here as 131.
                return (int) ReturnValues.InternalError;
            }
        }

        /// <summary>
        /// Always reports Success once the handler returns; failures surface only as exceptions
        /// caught in Main.
        /// </summary>
        static int ShowDependencyGraph(string dependencyGraphFilePath, bool excludeNonUpdateConfigs)
        {
            DependencyGraphHandler.Show(dependencyGraphFilePath, excludeNonUpdateConfigs);
            return (int) ReturnValues.Success;
        }

        static int UpdateAssembly(AssemblyOptions config, AssemblyUpdaterContext context)
        {
            // The same list serves twice: it selects the configuration here and is hashed into the
            // compatibility attribute before writing.
            IList<string> configProviderPaths =
                context.Assembly.ReferencedAssembliesWithUpdatedAPIs(
                    config.ConfigurationProviders);
            context.Configuration =
                ConfigurationProviderFrom(configProviderPaths);

            var pipeline = new AssemblyUpdaterPipeline();
            pipeline.Run(context);

            // Cancellation is checked before RequireUpdate, so a cancelled run never writes the
            // assembly even when updates were pending, and returns 130.
            if (context.Cancel)
                return (int) ReturnValues.OperationCancelled;
            if (!context.RequireUpdate)
                return (int) ReturnValues.Success;

            // FileMode.Open requires the output file to already exist; otherwise opening throws
            // and Main reports InternalError.
            using (var outAssembly = File.Open(config.OutputPath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
            {
                // The attribute is added after the pipeline has run, so pipeline steps never see
                // the new marker.
                AddAPICompatibilityVersionAttribute(context, config.APIVersion,
                    configProviderPaths);
                var parameters = new WriterParameters
                {
                    WriteSymbols = config.Assembly.HasRelatedDebugSymbolsFile()
                };
                context.Assembly.Write(outAssembly, parameters);
            }

            return (int) ReturnValues.UpdatesApplied;
        }

        /// <summary>
        /// With no configuration assemblies the default provider is returned as is and its Target
        /// is left untouched; otherwise a provider is computed from the assemblies on top of the
        /// default and aimed at the project.
        /// </summary>
        static ConfigurationProvider ConfigurationProviderFrom(IEnumerable<string> configurationAssemblies)
        {
            var defaultConfiguration = DefaultConfiguration.Provider;
            if (!configurationAssemblies.Any())
                return defaultConfiguration;

            var configurationProvider =
                configurationAssemblies.ComputeConfigurationProvider(defaultConfiguration);
            configurationProvider.Target = APIUpdaterType.Project;

            return configurationProvider;
        }

        static ConsoleUpdateListener ConsoleListener()
        {
            var logThresholdEnvVar = Environment.GetEnvironmentVariable("UNITY_ASSEMBLYUPDATE_LOGTHRESHOLD");

            // An unset or blank variable falls back to the name of LogLevel.Info, which then
            // parses normally.
            if (string.IsNullOrWhiteSpace(logThresholdEnvVar))
                logThresholdEnvVar = LogLevel.Info.ToString();

            // Enum.TryParse here is case-sensitive, so a value such as "debug" fails and falls
            // back to Info.
            var logLevelParsed = Enum.TryParse(logThresholdEnvVar, out LogLevel logLevel);
            if (!logLevelParsed)
            {
                logLevel = LogLevel.Info;
            }
            var consoleListener = new ConsoleUpdateListener(logLevel, "AssemblyUpdater");
            // The warning waits until the listener exists because it is the only way to report it.
            if (!logLevelParsed)
                consoleListener.Log(LogLevel.Warning, $"Invalid log threshold `{logThresholdEnvVar}` passed through UNITY_ASSEMBLYUPDATE_LOGTHRESHOLD environment variable. Using `Info`");
            return consoleListener;
        }

        /// <summary>
        /// Reads only the PE metadata tables, returning 10 at the first qualifying custom attribute
        /// found anywhere in the metadata; non-ECMA-335 metadata, an invalid target framework or no
        /// match all yield 0.
        /// </summary>
        static int AssemblyPublishesUpdaterConfigs(ConsoleUpdateListener logger, string assemblyPath)
        {
            using (var stream = File.OpenRead(assemblyPath))
            using (var reader = new PEReader(stream))
            {
                var metadata = reader.GetMetadataReader();
                // Ecma335 excludes Windows metadata files, whose metadata kind differs.
                if (metadata.MetadataKind == MetadataKind.Ecma335
                    && metadata.IsTargetFrameworkValidOnCurrentOS())
                {
                    foreach (var customAttributeHandle in metadata.CustomAttributes)
                    {
                        var customAttribute = metadata.GetCustomAttribute(customAttributeHandle);
                        if (IsUpgradable(metadata, customAttribute))
                        {
                            logger.Log(LogLevel.Debug,
                                $"Assembly {assemblyPath} publishes update configurations.");
                            return (int) ReturnValues.ContainsUpdaterConfigurations;
                        }
                    }
                }
            }

            logger.Log(LogLevel.Debug, $"Assembly {assemblyPath} does not publish update configurations.");

            return (int) ReturnValues.Success;
        }

        /// <summary>
        /// Qualifies a MovedFromAttribute constructor in any namespace, since the type name is
        /// matched as a substring, or an ObsoleteAttribute whose message contains the upgradable
        /// marker.
        /// </summary>
        static bool IsUpgradable(MetadataReader reader, System.Reflection.Metadata.CustomAttribute entry)
        {
            var fullName = entry.FullTypeName(reader);
            var name = entry.Constructor.Name(reader);
            if (name == ".ctor" && fullName.Contains("MovedFromAttribute"))
                return true;

            if (name == ".ctor" && fullName == "System.ObsoleteAttribute")
            {
                // The attribute blob starts with the 16-bit prolog 0x0001 defined by ECMA-335,
                // followed by the first fixed argument as a serialized string.
                var blobReader = reader.GetBlobReader(entry.Value);
                var prolog = blobReader.ReadInt16();
                Debug.Assert(prolog == 1);
                var message = blobReader.ReadSerializedString();
                // The marker match ignores case, so a message such as "Use Foo instead
                // (unityupgradable) -> Foo" also qualifies.
                return message.IndexOf("(UnityUpgradable)", StringComparison.InvariantCultureIgnoreCase) >= 0;
            }

            return false;
        }

        static void AddAPICompatibilityVersionAttribute(
            AssemblyUpdaterContext context,
            string apiVersion,
            IList<string> configProviderPaths)
        {
            // The engine assembly is opened only to locate the attribute constructor; it is
            // disposed when the block ends, after the constructor has been imported into the
            // target module.
            var unityEngine = UnityEngineAssemblyPathFrom(context);
            using (var engine = AssemblyDefinition.ReadAssembly(unityEngine))
            {
                // Single throws unless the engine main module holds exactly one top-level type
                // with this name.
                var engineType = engine.MainModule.Types.Single(tr => tr.Name == "UnityAPICompatibilityVersionAttribute");

                //we are intentionally only supporting the 2 stringparameter constructor
                var customAttributeCtor = engineType.GetConstructors().Single(ctor => ctor.HasParameters
                    && ctor.Parameters.Count == 2
                    && ctor.Parameters[1].ParameterType.GetElementType() == engine.MainModule.TypeSystem.String);
                // Importing the constructor lets the target module reference it independently of
                // the engine assembly being read here.
                var compatibilityAttribute = new CustomAttribute(context.Assembly.MainModule.ImportReference(customAttributeCtor));
                var hashesFor = configProviderPaths.HashesFor();
                // Constructor arguments: the API version string first, then a string array holding
                // one hash per configuration provider path.
                compatibilityAttribute.ConstructorArguments.Add(new CustomAttributeArgument(context.Assembly.MainModule.TypeSystem.String, apiVersion));
                compatibilityAttribute.ConstructorArguments.Add(new CustomAttributeArgument(context.Assembly.MainModule.TypeSystem.String.MakeArrayType(), hashesFor.Select(item => new CustomAttributeArgument(context.Assembly.MainModule.TypeSystem.String, item)).ToArray()));

                // Matches by simple type name, so an attribute of this name in any namespace is
                // replaced; ToArray snapshots the matches so the collection is not modified while
                // it is being enumerated.
                var existingAttributes = context.Assembly.CustomAttributes.Where(candidate => candidate.Constructor.DeclaringType.Name == "UnityAPICompatibilityVersionAttribute").ToArray();
                foreach (var existing in existingAttributes)
                {
                    context.Assembly.CustomAttributes.Remove(existing);
                    context.Listener.Log(LogLevel.Debug, "Removing existing UnityAPICompatibilityVersionAttribute from assembly.");
                }

                // After this step the assembly carries exactly one compatibility attribute, the
                // one just built.
                context.Assembly.CustomAttributes.Add(compatibilityAttribute);
            }
        }

        /// <summary>
        /// Search paths are tried in the given order and the first containing UnityEngine.dll wins;
        /// First throws when none does.
        /// </summary>
        static string UnityEngineAssemblyPathFrom(AssemblyUpdaterContext context)
        {
            return context.SearchPaths
                .Select(path => Path.Combine(path, "UnityEngine.dll"))
                .First(File.Exists);
        }

        
        /// <summary>
        /// Returns true when the update should be skipped: Windows Runtime assemblies are always
        /// skipped, and only PotentialCandidateForUpdating returns false, while MarkedAsUptoDate
        /// and NoReferencesToAssembliesWithUpdaterConfig both return true, the latter with a debug
        /// note.
        /// </summary>
        static bool AssemblyIsUpToDate(AssemblyUpdaterContext context, string apiVersion, IEnumerable<string> configProviders)
        {
            var stopWatch = new Stopwatch();
            try
            {
                stopWatch.Start();
                
                // Never apply api updates for certain assemblies.
                // (Users should not modify these assemblies).
                if (context.Assembly.Name.IsWindowsRuntime)
                    return true;

                // Do not apply any updates for assemblies which aren't potential candidates for updating
                // (only reference too new or too old api) or don't reference something with upgrade rules specified
                var usageState = context.Assembly.IsPotentialCandidateForUpdating(apiVersion, configProviders);

                if (usageState == AssemblyObsoleteAPIUsageState.PotentialCandidateForUpdating)
                    return false;

                if (usageState == AssemblyObsoleteAPIUsageState.NoReferencesToAssembliesWithUpdaterConfig)
                {
                    context.Listener.Log(LogLevel.Debug,
                        "Assembly " + context.AssemblyPath +
                        " does not reference any assemblies with updated API");
                }

                return true;
            }
            finally
            {
                // Runs in finally so the elapsed time is logged on every return path, including
                // the early Windows Runtime exit.
                context.Listener.Log(LogLevel.Debug,
                    "Time to check for API compatibility attribute: {0} ms",
                    stopWatch.ElapsedMilliseconds);
            }
        }

        /// <summary>
        /// Returns the compatibility attribute whose first constructor argument is a string equal
        /// to apiVersion, or null when the assembly has none; SingleOrDefault throws if more than
        /// one matches.
        /// </summary>
        static CustomAttribute GetCompatibilityVersionFrom(AssemblyDefinition assembly, string apiVersion)
        {
            if (!assembly.HasCustomAttributes)
                return null;

            var customAttribute = assembly.CustomAttributes.SingleOrDefault(ca =>
                    ca.AttributeType.FullName == "UnityEngine.UnityAPICompatibilityVersionAttribute"
                    && ca.HasConstructorArguments
                    && ca.ConstructorArguments[0].Type == assembly.MainModule.TypeSystem.String &&
                    (string) ca.ConstructorArguments[0].Value == apiVersion);
            return customAttribute;
        }

        /// <summary>
        /// Splits the comma-separated folder list, dropping empty entries and unquoting each one:
        /// "a,,b" gives two paths, a and b.
        /// </summary>
        static string[] SearchPathsFrom(AssemblyOptions config)
            => config.AssemblySearchFolders.Split(new[] {','},
                StringSplitOptions.RemoveEmptyEntries).Select(p => p.Unquote()).ToArray();

        static void LogStartupTime(ConsoleUpdateListener logger, long timeStamp)
        {
            // The timestamp is in DateTime ticks of 100 ns: a difference of 20,000,000 ticks logs
            // 2000 ms; a non-positive timestamp or one in the future logs nothing.
            var timeSpan = DateTime.Now.Ticks - timeStamp;
            if (timeStamp <= 0 || timeSpan < 0)
                return;
            // The doubled braces leave a literal "{0}" in the string, which the listener fills
            // with the millisecond argument.
            logger.Log(LogLevel.Debug, $"Time to start updater: {{0}} ms", (long) new TimeSpan(timeSpan).TotalMilliseconds);
        }
    }

    /// <summary>
    /// Exit codes: 0 is plain success, 9 to 11 are specific success statuses above
    /// FirstSuccessStatus, and 129 to 131 are errors above FirstErrorStatus; neither boundary value
    /// is returned by Program.
    /// </summary>
    public struct ReturnValues
    {
        public const byte Success = 0;

        public const byte FirstSuccessStatus = 8;
        public const byte UpToDate = 9;
        public const byte ContainsUpdaterConfigurations = 10;
        public const byte UpdatesApplied = 11;

        public const byte FirstErrorStatus = 128;
        public const byte InvalidCommandLine = 129;
        public const byte OperationCancelled = 130;
        public const byte InternalError = 131;
    }
}
