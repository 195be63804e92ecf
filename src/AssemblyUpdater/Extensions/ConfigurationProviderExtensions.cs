/*
 * Builds the update rules from the attributes that configuration provider assemblies publish:
 * [MovedFrom("Old.Namespace")] on types and [Obsolete("... (UnityUpgradable) -> NewName")] on members.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using APIUpdater.Framework.Configuration;
using Mono.Cecil;

namespace AssemblyUpdater.Extensions
{
    public static class ConfigurationProviderExtensions
    {
        /// <summary>
        /// The marker must end the message; the match ignores case and captures one word, so "Use B
        /// (UnityUpgradable) -&gt; B" yields "B", while any text after the name gives no match.
        /// </summary>
        static readonly Regex RenameMarker = new Regex(@"\(UnityUpgradable\)\s*->\s*(\w+)\s*$", RegexOptions.IgnoreCase);

        public static ConfigurationProvider ComputeConfigurationProvider(this IEnumerable<string> providerPaths, ConfigurationProvider defaultProvider)
        {
            // Copying the default rules into a new provider leaves defaultProvider's dictionaries
            // untouched; a later provider assembly overwrites a rule with the same key.
            var provider = new ConfigurationProvider { Target = defaultProvider.Target };
            foreach (var rule in defaultProvider.MovedTypes)
                provider.MovedTypes[rule.Key] = rule.Value;
            foreach (var rule in defaultProvider.RenamedMembers)
                provider.RenamedMembers[rule.Key] = rule.Value;

            foreach (var path in providerPaths)
            {
                // The definition is disposed once its rules are read; only strings are kept in the
                // dictionaries.
                using (var assembly = AssemblyDefinition.ReadAssembly(path))
                {
                    foreach (var type in assembly.MainModule.GetTypes())
                    {
                        var movedFrom = type.CustomAttributes.FirstOrDefault(attribute =>
                            attribute.AttributeType.Name == "MovedFromAttribute" && attribute.HasConstructorArguments);
                        if (movedFrom != null)
                            provider.MovedTypes[$"{movedFrom.ConstructorArguments[0].Value}.{type.Name}"] = type.FullName;

                        // Properties get rules under the property name; MemberRenamedStep maps
                        // their get_ and set_ accessors onto those rules.
                        var members = type.Methods.Cast<IMemberDefinition>().Concat(type.Fields).Concat(type.Properties);
                        foreach (var member in members)
                        {
                            var newName = RenamedTo(member);
                            if (newName != null)
                                provider.RenamedMembers[(type.FullName, member.Name)] = newName;
                        }
                    }
                }
            }

            return provider;
        }

        static string RenamedTo(IMemberDefinition member)
        {
            var obsolete = member.CustomAttributes.FirstOrDefault(attribute =>
                attribute.AttributeType.FullName == "System.ObsoleteAttribute" && attribute.HasConstructorArguments);
            // A member without an Obsolete message, or with a message that is not a string, is
            // matched against "" and so yields null.
            var match = RenameMarker.Match(obsolete?.ConstructorArguments[0].Value as string ?? "");
            return match.Success ? match.Groups[1].Value : null;
        }
    }
}
