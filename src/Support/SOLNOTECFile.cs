using System;
using System.IO;
using System.Linq;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// File helpers that take a folder and a file name.
    /// </summary>
    public static class SOLNOTECFile
    {
        public static void EnsureDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }
        /// <summary>The names, not the paths, of the files in folder that match pattern.</summary>
        public static string[] List(string folder, string pattern)
        {
            return Directory.GetFiles(folder, pattern).Select(Path.GetFileName).ToArray();
        }
        public static bool Exists(string folder, string name)
        {
            return File.Exists(Path.Combine(folder, name));
        }
        /// <summary>Writes the content aside, then moves it into place, so readers never see part of it.</summary>
        public static void WriteAtomic(string folder, string name, string content)
        {
            string lhPath = Path.Combine(folder, name);
            string lhAside = lhPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(lhAside, content);
            File.Move(lhAside, lhPath, true);
        }
        public static void Delete(string folder, string name)
        {
            File.Delete(Path.Combine(folder, name));
        }
    }
}
