/*
 * Stand-in for the APIUpdater.Framework library: the built-in configuration, which holds no rules.
 */
namespace APIUpdater.Framework.Configuration
{
    public static class DefaultConfiguration
    {
        public static ConfigurationProvider Provider => new ConfigurationProvider();
    }
}
