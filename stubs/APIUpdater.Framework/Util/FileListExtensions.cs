/*
 * Stand-in for the APIUpdater.Framework library: content hashes of a list of files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace APIUpdater.Framework.Util
{
    public static class FileListExtensions
    {
        public static IList<string> HashesFor(this IList<string> paths)
            => paths.Select(path => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)))).ToList();
    }
}
