/*
 * Stand-in for the APIUpdater.Framework library: what a configuration provider is aimed at.
 */
namespace APIUpdater.Framework
{
    public enum APIUpdaterType
    {
        Default,
        Project
    }
}
