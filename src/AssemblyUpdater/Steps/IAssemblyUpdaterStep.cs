/*
 * Contracts for updater pipeline steps: one acts on a shared context, the other runs a
 * parameterless post-processing pass.
 */
using AssemblyUpdater.Core;

namespace AssemblyUpdater.Steps
{
    public interface IAssemblyUpdaterStep
    {
        void Apply(AssemblyUpdaterContext context);
    }

    public interface IPostProcessAssemblyUpdaterStep
    {
        void PostProcess();
    }
}
