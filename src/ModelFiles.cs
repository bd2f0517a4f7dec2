using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;

namespace CalroLor
{
    // Finds model files under the plugins folder and the original mod's config models folder.
    internal static class ModelFiles
    {
        private static string s_baseDir;

        private static string BaseDir()
        {
            // Resolved once and cached; an empty string means the original add-on was not found.
            if (s_baseDir == null)
            {
                Type t = AccessTools.TypeByName("DraravoStatues.Plugin");
                s_baseDir = t != null ? Path.GetDirectoryName(t.Assembly.Location) ?? "" : "";
            }
            return s_baseDir;
        }

        internal static string[] Find(string fileName)
        {
            // Both roots are searched recursively, so one name may match in several folders.
            var found = new List<string>(Directory.GetFiles(Paths.PluginPath, fileName, SearchOption.AllDirectories));
            string unified = Path.Combine(Path.Combine(Paths.ConfigPath, "DraravoStatues"), "models");
            if (Directory.Exists(unified))
            {
                found.AddRange(Directory.GetFiles(unified, fileName, SearchOption.AllDirectories));
            }
            if (found.Count <= 1)
            {
                return found.ToArray();
            }
            // The same file found in several places: prefer the copy inside the original mod's folder when
            // exactly one match lies there.
            string dir = BaseDir();
            if (dir.Length > 0)
            {
                // The separator is appended so a neighbouring folder whose name only begins with
                // the same path does not count.
                List<string> sibling = found.FindAll(f => f.StartsWith(dir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
                if (sibling.Count == 1)
                {
                    return sibling.ToArray();
                }
            }
            // With zero or several matches inside the original folder, every match is returned and
            // the caller decides.
            return found.ToArray();
        }
    }
}
