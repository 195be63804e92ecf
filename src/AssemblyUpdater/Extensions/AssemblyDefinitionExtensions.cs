/*
 * Judges a Cecil assembly against the configuration provider assemblies: which of them it
 * references, and whether it is already marked as updated against them.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using APIUpdater.Framework.Util;
using Mono.Cecil;

namespace AssemblyUpdater.Extensions
{
    public static class AssemblyDefinitionExtensions
    {
        /// <summary>
        /// Filters providerPaths, keeping their order, to those whose file name without extension
        /// equals an assembly reference name, e.g. "/x/Api.dll" for a reference "Api"; a null list
        /// gives an empty result.
        /// </summary>
        public static IList<string> ReferencedAssembliesWithUpdatedAPIs(this AssemblyDefinition assembly, IEnumerable<string> providerPaths)
        {
            var references = assembly.MainModule.AssemblyReferences.Select(reference => reference.Name).ToList();
            return (providerPaths ?? Enumerable.Empty<string>())
                .Where(path => references.Contains(Path.GetFileNameWithoutExtension(path)))
                .ToList();
        }

        public static AssemblyObsoleteAPIUsageState IsPotentialCandidateForUpdating(this AssemblyDefinition assembly, string apiVersion, IEnumerable<string> providerPaths)
        {
            var providers = assembly.ReferencedAssembliesWithUpdatedAPIs(providerPaths);
            if (providers.Count == 0)
                return AssemblyObsoleteAPIUsageState.NoReferencesToAssembliesWithUpdaterConfig;

            // HashesFor gives one hash of file contents per provider, in the same order, and the
            // comparison below depends on that order.
            var hashes = providers.HashesFor();
            // The assembly counts as up to date only when the attribute has exactly two arguments:
            // the same apiVersion, and a string array equal item by item to the current hashes. A
            // changed provider file or a different provider order makes it a candidate again.
            var upToDate = assembly.CustomAttributes.Any(attribute =>
                attribute.AttributeType.FullName == "UnityEngine.UnityAPICompatibilityVersionAttribute"
                && attribute.ConstructorArguments.Count == 2
                && (string) attribute.ConstructorArguments[0].Value == apiVersion
                && attribute.ConstructorArguments[1].Value is CustomAttributeArgument[] stored
                && stored.Select(argument => (string) argument.Value).SequenceEqual(hashes));

            return upToDate
                ? AssemblyObsoleteAPIUsageState.MarkedAsUptoDate
                : AssemblyObsoleteAPIUsageState.PotentialCandidateForUpdating;
        }
    }
}
