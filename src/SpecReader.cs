/*
 * Maps JSON text parsed by MiniJson onto CollectionFile and AssetSpec objects. Each method returns
 * null when the top-level value is not a JSON object, copies the keys it knows and ignores any
 * others.
 */
using System;
using System.Collections.Generic;

namespace CalroLor
{
    internal static class SpecReader
    {
        /// <summary>
        /// Each figures entry supplies key, model and label. replaceKeys keeps only string
        /// elements, and becomes an empty array when the key is absent or not a list.
        /// </summary>
        internal static CollectionFile Collection(string text)
        {
            var root = MiniJson.Parse(text) as Dictionary<string, object>;
            if (root == null) return null;
            var result = new CollectionFile();
            var figures = new List<CollectionFigure>();
            foreach (var item in MiniJson.Objects(root, "figures"))
                figures.Add(new CollectionFigure { key = MiniJson.S(item, "key"), model = MiniJson.S(item, "model"), label = MiniJson.S(item, "label") });
            result.figures = figures.ToArray();
            var replaceKeys = new List<string>();
            object rawReplaceKeys;
            if (root.TryGetValue("replaceKeys", out rawReplaceKeys) && rawReplaceKeys is List<object>)
                foreach (var key in (List<object>)rawReplaceKeys)
                    if (key is string) replaceKeys.Add((string)key);
            result.replaceKeys = replaceKeys.ToArray();
            return result;
        }

        internal static AssetSpec Asset(string text)
        {
            var root = MiniJson.Parse(text) as Dictionary<string, object>;
            if (root == null) return null;
            AssetSpec spec = new AssetSpec();
            spec.family = MiniJson.S(root, "family");
            spec.pieceKind = MiniJson.S(root, "pieceKind");
            spec.assemblyHeight = MiniJson.F(root, "assemblyHeight");
            // Costs are read as floats and rounded with Math.Round's default to-even rule, so 2.5
            // becomes 2 and 3.5 becomes 4.
            spec.stoneCost = (int)Math.Round(MiniJson.F(root, "stoneCost"));
            spec.woodCost = (int)Math.Round(MiniJson.F(root, "woodCost"));
            spec.ownBase = MiniJson.B(root, "ownBase");
            spec.baseHeight = MiniJson.F(root, "baseHeight");
            spec.figureHeight = MiniJson.F(root, "figureHeight");
            spec.albedo = MiniJson.S(root, "albedo");
            spec.normal = MiniJson.S(root, "normal");
            spec.metallicGloss = MiniJson.S(root, "metallicGloss");
            // These optional values are assigned only when their key is present, so an absent key
            // keeps AssetSpec's own initial value rather than what MiniJson.F yields for a missing
            // key.
            if (root.ContainsKey("smoothness")) spec.smoothness = MiniJson.F(root, "smoothness");
            if (root.ContainsKey("normalStrength")) spec.normalStrength = MiniJson.F(root, "normalStrength");
            if (root.ContainsKey("tintR")) spec.tintR = MiniJson.F(root, "tintR");
            if (root.ContainsKey("tintG")) spec.tintG = MiniJson.F(root, "tintG");
            if (root.ContainsKey("tintB")) spec.tintB = MiniJson.F(root, "tintB");
            spec.lod1 = MiniJson.S(root, "lod1");
            spec.lod2 = MiniJson.S(root, "lod2");
            spec.lod1Normal = MiniJson.S(root, "lod1Normal");
            spec.lod2Normal = MiniJson.S(root, "lod2Normal");
            spec.lod1Albedo = MiniJson.S(root, "lod1Albedo");
            spec.lod2Albedo = MiniJson.S(root, "lod2Albedo");
            spec.collision = MiniJson.S(root, "collision");
            // snaps stays null when the key is absent. FamilyJoints then skips the spec, and
            // Configure rejects it for lacking an assembly_datum.
            if (root.ContainsKey("snaps"))
            {
                var snaps = new List<SnapAnchor>();
                foreach (var item in MiniJson.Objects(root, "snaps"))
                    snaps.Add(new SnapAnchor { name = MiniJson.S(item, "name"), x = MiniJson.F(item, "x"), y = MiniJson.F(item, "y"), z = MiniJson.F(item, "z") });
                spec.snaps = snaps.ToArray();
            }
            return spec;
        }
    }
}
