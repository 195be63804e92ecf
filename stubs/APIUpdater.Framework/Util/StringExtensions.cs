/*
 * Stand-in for the APIUpdater.Framework library: helpers on paths given as strings.
 */
using System.IO;

namespace APIUpdater.Framework.Util
{
    public static class StringExtensions
    {
        public static string Unquote(this string value)
            => value.Length >= 2 && value[0] == '"' && value[^1] == '"' ? value[1..^1] : value;

        public static bool HasRelatedDebugSymbolsFile(this string path)
            => File.Exists(Path.ChangeExtension(path, ".pdb"));
    }
}
