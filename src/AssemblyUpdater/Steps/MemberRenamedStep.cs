/*
 * Renames the assembly's references to renamed methods and fields, and to renamed properties
 * through their get_/set_ accessors; cancels the run when a new member does not exist.
 */
using System.Collections.Generic;
using System.Linq;
using AssemblyUpdater.Core;
using APIUpdater.Framework.Log;

namespace AssemblyUpdater.Steps
{
    public class MemberRenamedStep : IAssemblyUpdaterStep, IPostProcessAssemblyUpdaterStep
    {
        /// <summary>
        /// Filled during Apply and logged in PostProcess, which the pipeline skips after a cancel.
        /// </summary>
        readonly List<string> updates = new List<string>();
        /// <summary>
        /// Kept from Apply because PostProcess receives no context.
        /// </summary>
        ConsoleUpdateListener listener;

        public void Apply(AssemblyUpdaterContext context)
        {
            listener = context.Listener;
            var rules = context.Configuration.RenamedMembers;
            // Only references to members of other assemblies are visited; member definitions in
            // this assembly are left as they are.
            foreach (var member in context.Assembly.MainModule.GetMemberReferences())
            {
                // GetElementType strips a generic instance, so a reference through Foo<int> looks
                // up the rule for the open type Foo`1.
                var typeName = member.DeclaringType.GetElementType().FullName;
                var accessor = member.Name.StartsWith("get_") || member.Name.StartsWith("set_") ? member.Name.Substring(0, 4) : "";
                // The exact name is tried first; otherwise the accessor prefix is removed and the
                // property rule is used, e.g. get_Count with rule Count -> Size becomes get_Size.
                if (!rules.TryGetValue((typeName, member.Name), out var newName))
                {
                    if (accessor.Length == 0 || !rules.TryGetValue((typeName, member.Name.Substring(4)), out newName))
                        continue;
                    newName = accessor + newName;
                }

                var type = member.DeclaringType.Resolve();
                // Reads as "type is null, or neither a method nor a field has the new name", so an
                // unresolvable type also cancels; a renamed property is found through its accessor
                // method.
                if (type == null || !type.Methods.Any(m => m.Name == newName) && !type.Fields.Any(f => f.Name == newName))
                {
                    context.Listener.Log(LogLevel.Error, $"Cannot rename {typeName}.{member.Name}: {typeName}.{newName} does not exist.");
                    context.Cancel = true;
                    // Returns at the first failure; references already renamed earlier in the loop
                    // keep their new names in memory.
                    return;
                }

                context.RequireUpdate = true;
                updates.Add($"{typeName}.{member.Name} -> {newName}");
                // In other modes the rename is only recorded and logged.
                if (context.Mode == UpdaterMode.Apply)
                    member.Name = newName;
            }
        }

        public void PostProcess()
        {
            foreach (var update in updates)
                listener.Log(LogLevel.Info, "Member renamed: " + update);
        }
    }
}
