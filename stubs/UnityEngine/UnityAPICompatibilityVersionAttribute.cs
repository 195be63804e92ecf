/*
 * Stand-in for the engine's UnityEngine.dll: the attribute that marks an assembly as updated to an
 * API version, with the hashes of the configuration assemblies used.
 */
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class UnityAPICompatibilityVersionAttribute : Attribute
    {
        public UnityAPICompatibilityVersionAttribute(string version, string[] configurationAssembliesHashes)
        {
        }
    }
}
