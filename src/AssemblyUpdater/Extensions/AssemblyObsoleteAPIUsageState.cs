/*
 * Three outcomes classifying an assembly's obsolete API usage, one of which marks it as a
 * candidate for updating.
 */
namespace AssemblyUpdater.Extensions
{
    public enum AssemblyObsoleteAPIUsageState
    {
        NoReferencesToAssembliesWithUpdaterConfig,
        MarkedAsUptoDate,
        PotentialCandidateForUpdating
    }
}
