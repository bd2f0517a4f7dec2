using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CalroLor
{
    internal static class CollectionRows
    {
        internal static string WithoutKeys(string current, string[] keys)
        {
            // No keys returns the input unchanged, with null turned into an empty string.
            if (keys == null || keys.Length == 0) return current ?? "";
            var excluded = new HashSet<string>(keys, StringComparer.OrdinalIgnoreCase);
            var kept = new List<string>();
            foreach (string row in (current ?? "").Split(';'))
            {
                if (string.IsNullOrWhiteSpace(row)) continue;
                // A row's key is the text before its first ':', trimmed and compared
                // case-insensitively. Blank rows are dropped, and the rest are rejoined with "; ".
                if (excluded.Contains(row.Split(':')[0].Trim())) continue;
                kept.Add(row.Trim());
            }
            return string.Join("; ", kept.ToArray());
        }
        internal static string Append(string current, string key, string model, string label)
        {
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(model) || string.IsNullOrEmpty(label)) throw new InvalidDataException("Incomplete collection entry");
            // ':' and ';' would split fields or rows, so they are rejected. The model must also be
            // a bare file name ending in ".obj".
            if (key.IndexOfAny(new[] { ':', ';' }) >= 0 || label.IndexOfAny(new[] { ':', ';' }) >= 0 ||
                model.IndexOfAny(new[] { ':', ';', '/', '\\' }) >= 0 || !model.EndsWith(".obj", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Invalid collection entry format");
            current = current ?? "";
            foreach (string row in current.Split(';'))
            {
                string rowKey = row.Split(':')[0].Trim();
                // If the key is already present, the list is returned unchanged and the existing
                // row is not updated.
                if (string.Equals(rowKey, key, StringComparison.OrdinalIgnoreCase)) return current;
            }
            string existing = current.TrimEnd().TrimEnd(';');
            // Example: "a:x.obj:A:1;" with key b becomes "a:x.obj:A:1; b:y.obj:B:1".
            return (existing.Length == 0 ? "" : existing + "; ") + key + ":" + model + ":" + label + ":1";
        }
    }
}
