// Stand-in for the original statue add-on (plug-in digi.draravo.statues), written from what the
// workshop calls: its Figures and Height settings, one hammer piece per Figures row built when the
// game's prefab scene wakes, the piece builder, the plain OBJ importer, icons and the support policy.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace DraravoStatues
{
    [BepInPlugin("digi.draravo.statues", "DraravoStatues", "1.4.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public static ConfigEntry<string> Figures;
        public static ConfigEntry<float> Height;
        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            Figures = Config.Bind("Statues", "Figures", "placeholder:placeholder.obj:Placeholder Statue:1", "Hammer statues, rows key:model:label:size separated by ';'.");
            Height = Config.Bind("Statues", "Height", 10f, "Statue height in metres at size 1, base included.");
            SupportWear.Setting = Config.Bind("Statues", "NoSupportWear", true, "Statue pieces do not weaken without support.");
            new Harmony("digi.draravo.statues").PatchAll(typeof(Plugin).Assembly);
        }
    }

    // Builds the statue prefabs when the game's prefab scene wakes; they wait in an inactive holder.
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ScenePieces
    {
        private static void Postfix(ZNetScene __instance)
        {
            GameObject holder = new GameObject("DraravoStatues prefabs");
            holder.SetActive(false);
            foreach (string row in Plugin.Figures.Value.Split(';'))
            {
                string[] field = row.Split(':');
                if (field.Length < 3 || field[0].Trim().Length == 0) continue;
                float tweak;
                if (field.Length < 4 || !float.TryParse(field[3], NumberStyles.Float, CultureInfo.InvariantCulture, out tweak) || tweak <= 0f) tweak = 1f;
                GameObject piece = Carve.MakePiece(field[0].Trim(), field[1].Trim(), tweak);
                if (piece == null) continue;
                piece.GetComponent<Piece>().m_name = field[2].Trim();
                piece.transform.SetParent(holder.transform, false);
                __instance.m_prefabs.Add(piece);
            }
        }
    }

    public static class Carve
    {
        // Root DraravoStatue_<key>: the figure on a plinth a tenth of the height, Height x tweak tall in all.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject MakePiece(string key, string creature, float tweak)
        {
            Mesh mesh = ObjModel.Load(creature);
            if (mesh == null)
            {
                Plugin.Log.LogError("Statue model " + creature + " not found; " + key + " skipped.");
                return null;
            }
            float height = Plugin.Height.Value * tweak, plinth = height * 0.1f;
            GameObject root = new GameObject("DraravoStatue_" + key) { layer = 10 };
            Piece piece = root.AddComponent<Piece>();
            piece.m_description = "A statue carved in stone.";
            GameObject stone = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab("Stone");
            if (stone != null) piece.m_resources = new[] { new Piece.Requirement { m_resItem = stone.GetComponent<ItemDrop>(), m_amount = Math.Max(1, (int)Math.Round(height * 2f)), m_recover = true } };
            root.AddComponent<ZNetView>();
            root.AddComponent<WearNTear>().m_noSupportWear = SupportWear.Off();
            Material material = new Material(Shader.Find("Standard")) { name = "Statue stone" };
            Bounds bounds = mesh.bounds;
            float scale = (height - plinth) / Math.Max(bounds.size.y, 0.001f), width = Math.Max(bounds.size.x, bounds.size.z) * scale * 1.2f;
            Transform figure = Part(root, "statue_figure", mesh, material);
            figure.localScale = Vector3.one * scale;
            figure.localPosition = new Vector3(0f, plinth - bounds.min.y * scale, 0f);
            Part(root, "statue_plinth", Box(width, plinth), material);
            BoxCollider collider = root.AddComponent<BoxCollider>();
            collider.center = new Vector3(0f, height / 2f, 0f);
            collider.size = new Vector3(width, height, width);
            return root;
        }

        private static Transform Part(GameObject root, string name, Mesh mesh, Material material)
        {
            GameObject part = new GameObject(name) { layer = root.layer };
            part.transform.SetParent(root.transform, false);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            part.AddComponent<MeshRenderer>().sharedMaterial = material;
            return part.transform;
        }

        // A box standing on the origin.
        private static Mesh Box(float width, float height)
        {
            var corners = new List<Vector3>();
            for (int i = 0; i < 8; i++) corners.Add(new Vector3((i & 1) == 0 ? -width / 2f : width / 2f, (i & 2) == 0 ? 0f : height, (i & 4) == 0 ? -width / 2f : width / 2f));
            Mesh mesh = new Mesh { name = "statue_plinth" };
            mesh.SetVertices(corners);
            mesh.SetTriangles(new List<int> { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 }, 0);
            mesh.RecalculateBounds();
            return mesh;
        }
    }

    public static class ObjModel
    {
        // The first file of that name under the plug-ins, else under config/DraravoStatues/models.
        public static Mesh Load(string model)
        {
            var roots = new List<string> { Paths.PluginPath, Path.Combine(Paths.ConfigPath, "DraravoStatues", "models") };
            foreach (string root in roots)
            {
                if (!Directory.Exists(root)) continue;
                string[] found = Directory.GetFiles(root, model, SearchOption.AllDirectories);
                if (found.Length > 0) return Parse(File.ReadAllLines(found[0]), Path.GetFileNameWithoutExtension(model));
            }
            return null;
        }

        // Plain OBJ: positions (x mirrored) and fan-triangulated faces; UVs are projected from the front.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Mesh Parse(string[] lines, string name)
        {
            var positions = new List<Vector3>();
            var triangles = new List<int>();
            foreach (string line in lines)
            {
                string[] part = line.Split('#')[0].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (part.Length >= 4 && part[0] == "v")
                    positions.Add(new Vector3(-Number(part[1]), Number(part[2]), Number(part[3])));
                else if (part.Length >= 4 && part[0] == "f")
                {
                    var corners = new List<int>();
                    for (int i = 1; i < part.Length; i++)
                    {
                        int index = int.Parse(part[i].Split('/')[0], CultureInfo.InvariantCulture);
                        corners.Add(index < 0 ? positions.Count + index : index - 1);
                    }
                    for (int i = 1; i + 1 < corners.Count; i++) triangles.AddRange(new[] { corners[0], corners[i + 1], corners[i] });
                }
            }
            if (triangles.Count == 0) throw new InvalidDataException("OBJ " + name + " has no faces");
            Mesh mesh = new Mesh { name = name };
            mesh.SetVertices(positions);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            Bounds bounds = mesh.bounds;
            var uvs = new List<Vector2>();
            foreach (Vector3 p in positions) uvs.Add(new Vector2((p.x - bounds.min.x) / Math.Max(bounds.size.x, 0.001f), (p.y - bounds.min.y) / Math.Max(bounds.size.y, 0.001f)));
            mesh.SetUVs(0, uvs);
            Plugin.Log.LogInfo("Imported " + name + " with planar UVs: " + positions.Count + " vertices, " + triangles.Count / 3 + " triangles.");
            return mesh;
        }

        private static float Number(string text) { return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture); }
    }

    public static class Icon
    {
        // A blank icon: there is no renderer to draw the piece.
        public static Sprite Render(GameObject piece, string key)
        {
            Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, false, false) { name = key + " icon" };
            return Sprite.Create(texture, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
        }
    }

    public static class SupportWear
    {
        internal static ConfigEntry<bool> Setting;

        public static bool Off() { return Setting != null && Setting.Value; }
    }
}
