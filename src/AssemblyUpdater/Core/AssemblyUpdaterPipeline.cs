/*
 * Runs the updater steps in order over a context, then their post-processing passes.
 */
using System.Linq;
using AssemblyUpdater.Steps;

namespace AssemblyUpdater.Core
{
    public class AssemblyUpdaterPipeline
    {
        // Types are moved first, so that member rules find the declaring types under their new names.
        readonly IAssemblyUpdaterStep[] steps = { new TypeMovedStep(), new MemberRenamedStep() };

        public void Run(AssemblyUpdaterContext context)
        {
            foreach (var step in steps)
            {
                step.Apply(context);
                if (context.Cancel)
                    return;
            }

            foreach (var step in steps.OfType<IPostProcessAssemblyUpdaterStep>())
                step.PostProcess();
        }
    }
}
