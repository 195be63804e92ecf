/*
 * Points the assembly's references to moved types at their new full names.
 */
using System.Collections.Generic;
using AssemblyUpdater.Core;
using APIUpdater.Framework.Log;

namespace AssemblyUpdater.Steps
{
    public class TypeMovedStep : IAssemblyUpdaterStep, IPostProcessAssemblyUpdaterStep
    {
        readonly List<string> updates = new List<string>();
        ConsoleUpdateListener listener;

        public void Apply(AssemblyUpdaterContext context)
        {
            listener = context.Listener;
            // Only type references are rewritten; types defined in this assembly keep their names.
            foreach (var type in context.Assembly.MainModule.GetTypeReferences())
            {
                // Rules are looked up by the old full name, e.g. "Old.Ns.Widget".
                if (!context.Configuration.MovedTypes.TryGetValue(type.FullName, out var newName))
                    continue;

                context.RequireUpdate = true;
                updates.Add($"{type.FullName} -> {newName}");
                if (context.Mode != UpdaterMode.Apply)
                    continue;

                // Splits at the last dot: "New.Ns.Widget" gives namespace "New.Ns" and name
                // "Widget"; a name with no dot gets an empty namespace.
                var dot = newName.LastIndexOf('.');
                type.Namespace = dot < 0 ? string.Empty : newName.Substring(0, dot);
                type.Name = newName.Substring(dot + 1);
            }
        }

        public void PostProcess()
        {
            foreach (var update in updates)
                listener.Log(LogLevel.Info, "Type moved: " + update);
        }
    }
}
