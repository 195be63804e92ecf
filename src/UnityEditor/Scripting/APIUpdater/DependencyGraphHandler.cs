/*
 * Prints a stored dependency graph: a JSON list of assemblies, each with its name, its status
 * and the names of its dependencies.
 */
using System;
using System.IO;
using System.Text.Json;

namespace UnityEditor.Scripting.APIUpdater
{
    internal static class DependencyGraphHandler
    {
        public static void Show(string path, bool excludeNonUpdateConfigs)
        {
            using (var graph = JsonDocument.Parse(File.ReadAllText(path)))
            {
                foreach (var entry in graph.RootElement.EnumerateArray())
                {
                    // ToString accepts both forms of Status: a name such as
                    // "PublishesUpdaterConfigurations", or a number such as 0, which Enum.Parse
                    // maps to the matching value; a missing Status throws.
                    var status = Enum.Parse<AssemblyStatus>(entry.GetProperty("Status").ToString());
                    if (excludeNonUpdateConfigs && !status.HasFlag(AssemblyStatus.PublishesUpdaterConfigurations))
                        continue;

                    Console.WriteLine($"{entry.GetProperty("Name").GetString()} ({status})");
                    // Dependencies may be absent; each one is printed indented by four spaces
                    // below its assembly.
                    if (entry.TryGetProperty("Dependencies", out var dependencies))
                    {
                        foreach (var dependency in dependencies.EnumerateArray())
                            Console.WriteLine("    " + dependency.GetString());
                    }
                }
            }
        }
    }
}
