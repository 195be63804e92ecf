/*
 * Selects whether the updater only verifies an assembly or applies updates to it.
 */
namespace AssemblyUpdater.Core
{
    public enum UpdaterMode
    {
        Verify,
        Apply
    }
}
