/*
 * Stand-in for the APIUpdater.Framework library: the update rules that the updater steps apply.
 */
using System.Collections.Generic;

namespace APIUpdater.Framework.Configuration
{
    public class ConfigurationProvider
    {
        public APIUpdaterType Target { get; set; }

        // Old full type name to new full type name.
        public Dictionary<string, string> MovedTypes { get; } = new Dictionary<string, string>();

        // Declaring type's full name and old member name to new member name.
        public Dictionary<(string Type, string Member), string> RenamedMembers { get; } =
            new Dictionary<(string Type, string Member), string>();
    }
}
