/*
 * Reads a collection.json manifest placed beside this assembly, checks each figure, and adds new
 * rows to another plugin's string-valued Figures config entry, which it reaches by reflection.
 * CollectionFile and CollectionFigure are the manifest's serializable shapes, filled by
 * SpecReader.Collection. Register builds a new option string in a local, calling
 * CollectionRows.Append for each accepted figure and then CollectionRows.WithoutKeys for the
 * replace list. It assigns the entry only once, at the end, so an exception from any entry leaves
 * the option unchanged.
 */
using System;
using System.IO;
using System.Reflection;
using HarmonyLib;

namespace CalroLor
{
    [Serializable]
    public sealed class CollectionFile
    {
        public CollectionFigure[] figures;
        /// <summary>
        /// Keys removed from the whole option string after appending, matched case-insensitively;
        /// null or empty removes nothing.
        /// </summary>
        public string[] replaceKeys;

        public CollectionFile()
        {
        }
    }

    [Serializable]
    public sealed class CollectionFigure
    {
        /// <summary>
        /// Becomes the text before the first colon of a row, so it may not contain ':' or ';'.
        /// </summary>
        public string key;
        /// <summary>
        /// Must be a bare file name with no directory part.
        /// </summary>
        public string model;
        public string label;

        public CollectionFigure()
        {
        }
    }

    // Adds packaged figures by appending to the original option string before the original importer reads it.
    internal static class CollectionRegistration
    {
        /// <summary>
        /// A missing manifest file returns quietly, but an unreadable manifest or an unreachable
        /// config entry throws.
        /// </summary>
        internal static void Register()
        {
            string source = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "collection.json");
            if (!File.Exists(source))
            {
                return;
            }
            CollectionFile manifest = SpecReader.Collection(File.ReadAllText(source));
            if (manifest == null || manifest.figures == null)
            {
                throw new InvalidDataException("Workshop collection manifest missing figures");
            }
            Type pluginType = AccessTools.TypeByName("DraravoStatues.Plugin");
            // Any link in this reflection chain that comes back null ends as a null entry and the
            // MissingFieldException below.
            FieldInfo option = pluginType == null ? null : AccessTools.Field(pluginType, "Figures");
            BepInEx.Configuration.ConfigEntry<string> figures = option == null ? null : option.GetValue(null) as BepInEx.Configuration.ConfigEntry<string>;
            if (figures == null)
            {
                throw new MissingFieldException("Original statue Figures configuration unavailable");
            }
            // Read the originals once, so a collection model can never shadow one.
            var taken = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A row's key is its trimmed text before the first colon, so "a:x.obj:A:1" yields "a".
            foreach (string pair in figures.Value.Split(';'))
            {
                taken.Add(pair.Split(':')[0].Trim());
            }
            string current = figures.Value;
            foreach (CollectionFigure figure in manifest.figures)
            {
                if (string.IsNullOrEmpty(figure.key) || string.IsNullOrEmpty(figure.model) || string.IsNullOrEmpty(figure.label))
                {
                    throw new InvalidDataException("Incomplete collection entry");
                }
                // For "sub/x.obj", GetFileName gives "x.obj", which differs from the input and
                // fails this check.
                if (figure.key.IndexOfAny(new[] { ':', ';' }) >= 0 || figure.label.IndexOfAny(new[] { ':', ';' }) >= 0 || Path.GetFileName(figure.model) != figure.model)
                {
                    throw new InvalidDataException("Invalid collection entry format");
                }
                // A key already in the option is skipped, and its existing row is kept as it is.
                if (taken.Contains(figure.key))
                {
                    continue;
                }
                // Every collection row must be a model the original can actually import, with exactly one metadata file.
                string objOnly = figure.model.EndsWith(".obj", StringComparison.OrdinalIgnoreCase) ? figure.model.Substring(0, figure.model.Length - 4) : figure.model;
                if (ModelFiles.Find(figure.model).Length + ModelFiles.Find(objOnly + ".vsm").Length == 0
                    || ModelFiles.Find(figure.model + ".statue.json").Length != 1)
                {
                    throw new InvalidDataException("Collection model/metadata missing or ambiguous: " + figure.model);
                }
                // Append also demands an ".obj" suffix, so a model without it throws here and
                // nothing is written.
                current = CollectionRows.Append(current, figure.key, figure.model, figure.label);
                // Within one manifest, a key repeated in a different case keeps only its first
                // entry.
                taken.Add(figure.key);
                Workshop.Instance.LogInfo("Added collection hammer entry: " + figure.label);
            }
            // Runs over original and appended rows alike.
            current = CollectionRows.WithoutKeys(current, manifest.replaceKeys);
            if (current != figures.Value)
            {
                figures.Value = current;
            }
        }
    }

    internal static class CollectionRows
    {
        /// <summary>
        /// With no keys, returns the input untouched, with null turned into "". Otherwise it trims
        /// rows, drops empty ones and rejoins them with "; ". For example,
        /// "a:x.obj:A:1;;b:y.obj:B:1" with keys ["B"] gives "a:x.obj:A:1".
        /// </summary>
        internal static string WithoutKeys(string current, string[] keys)
        {
            if (keys == null || keys.Length == 0)
            {
                return current ?? "";
            }
            var drop = new System.Collections.Generic.HashSet<string>(keys, StringComparer.OrdinalIgnoreCase);
            var kept = new System.Collections.Generic.List<string>();
            foreach (string pair in (current ?? "").Split(';'))
            {
                string row = pair.Trim();
                if (row.Length > 0 && !drop.Contains(row.Split(':')[0].Trim()))
                {
                    kept.Add(row);
                }
            }
            return string.Join("; ", kept.ToArray());
        }

        /// <summary>
        /// Repeats the checks so it can be used alone, and is stricter about the model. An existing
        /// key, compared case-insensitively, returns current unchanged.
        /// </summary>
        internal static string Append(string current, string key, string model, string label)
        {
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(model) || string.IsNullOrEmpty(label))
            {
                throw new InvalidDataException("Incomplete collection entry");
            }
            if (key.IndexOfAny(new[] { ':', ';' }) >= 0 || label.IndexOfAny(new[] { ':', ';' }) >= 0 || model.IndexOfAny(new[] { ':', ';', '/', '\\' }) >= 0 || !model.EndsWith(".obj", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Invalid collection entry format");
            }
            current = current ?? "";
            foreach (string pair in current.Split(';'))
            {
                if (string.Equals(pair.Split(':')[0].Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    return current;
                }
            }
            // Trailing whitespace and then trailing semicolons are cut, so "a:x.obj:A:1; " plus
            // key b gives "a:x.obj:A:1; b:y.obj:B:1:1".
            string prefix = current.TrimEnd().TrimEnd(';');
            return (prefix.Length == 0 ? "" : prefix + "; ") + key + ":" + model + ":" + label + ":1";
        }
    }
}
