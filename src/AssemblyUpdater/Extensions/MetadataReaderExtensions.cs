/*
 * Helpers over raw metadata read with System.Reflection.Metadata: an assembly's target framework
 * and the names behind a custom attribute's constructor.
 */
using System;
using System.Linq;
using System.Reflection.Metadata;

namespace AssemblyUpdater.Extensions
{
    public static class MetadataReaderExtensions
    {
        // Frameworks of Windows-only app platforms (".NETCore" names Windows Store apps).
        static readonly string[] WindowsOnlyFrameworks = { ".NETCore", "WindowsPhone", "WindowsPhoneApp" };

        /// <summary>
        /// The first TargetFrameworkAttribute on the assembly decides the result; an assembly
        /// without one is treated as valid.
        /// </summary>
        public static bool IsTargetFrameworkValidOnCurrentOS(this MetadataReader reader)
        {
            foreach (var handle in reader.GetAssemblyDefinition().GetCustomAttributes())
            {
                var attribute = reader.GetCustomAttribute(handle);
                if (attribute.FullTypeName(reader) != "System.Runtime.Versioning.TargetFrameworkAttribute")
                    continue;

                var blob = reader.GetBlobReader(attribute.Value);
                // Skips the prolog that begins every custom attribute value blob, so the next read
                // returns the first constructor argument.
                blob.ReadInt16();
                // Keeps the framework name before the first comma, e.g.
                // "WindowsPhoneApp,Version=v8.1" gives "WindowsPhoneApp"; a null string gives
                // null, which no list entry matches.
                var framework = blob.ReadSerializedString()?.Split(',')[0];
                // Only a Windows-only framework checked on another OS is invalid.
                return !WindowsOnlyFrameworks.Contains(framework) || OperatingSystem.IsWindows();
            }

            return true;
        }

        /// <summary>
        /// Finds the attribute's type through its constructor: the declaring type of a
        /// MethodDefinition, when the attribute is defined in the same assembly, or the parent of a
        /// MemberReference; any other handle kind gives "".
        /// </summary>
        public static string FullTypeName(this CustomAttribute attribute, MetadataReader reader)
        {
            var ctor = attribute.Constructor;
            if (ctor.Kind == HandleKind.MethodDefinition)
                return TypeName(reader, reader.GetMethodDefinition((MethodDefinitionHandle) ctor).GetDeclaringType());
            if (ctor.Kind == HandleKind.MemberReference)
                return TypeName(reader, reader.GetMemberReference((MemberReferenceHandle) ctor).Parent);
            return "";
        }

        /// <summary>
        /// Gives the name of a method definition or member reference, and "" for any other handle
        /// kind.
        /// </summary>
        public static string Name(this EntityHandle handle, MetadataReader reader)
        {
            if (handle.Kind == HandleKind.MethodDefinition)
                return reader.GetString(reader.GetMethodDefinition((MethodDefinitionHandle) handle).Name);
            if (handle.Kind == HandleKind.MemberReference)
                return reader.GetString(reader.GetMemberReference((MemberReferenceHandle) handle).Name);
            return "";
        }

        static string TypeName(MetadataReader reader, EntityHandle type)
        {
            if (type.Kind == HandleKind.TypeDefinition)
            {
                var definition = reader.GetTypeDefinition((TypeDefinitionHandle) type);
                // The two parts are always joined by a dot, so a type with an empty namespace
                // comes out as ".Plain".
                return reader.GetString(definition.Namespace) + "." + reader.GetString(definition.Name);
            }
            if (type.Kind == HandleKind.TypeReference)
            {
                var reference = reader.GetTypeReference((TypeReferenceHandle) type);
                return reader.GetString(reference.Namespace) + "." + reader.GetString(reference.Name);
            }
            // Other parents, such as type specifications, give "", which matches no attribute
            // name.
            return "";
        }
    }
}
