/*
 * Flag enum marking whether an assembly publishes updater configurations, with None meaning no
 * flags set.
 */
using System;

namespace UnityEditor.Scripting.APIUpdater
{
    [Flags]
    internal enum AssemblyStatus
    {
        None = 0,
        PublishesUpdaterConfigurations = 1 << 1,
    }
}
