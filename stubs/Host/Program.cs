// The host program: does the loader's part (game folder paths, chainloader) and the game's part (the
// world, the player's hammer, keys, the console) so that the plug-ins run as in the game. It reads
// one action a line from standard input and prints what the game would show.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Host
{
    internal static class Program
    {
        private static readonly FieldInfo Ghost = typeof(Player).GetField("m_placementGhost", BindingFlags.Instance | BindingFlags.NonPublic);

        private static int Main(string[] args)
        {
            string game = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "game"));
            Paths.PluginPath = Path.Combine(game, "BepInEx", "plugins");
            Paths.ConfigPath = Path.Combine(game, "BepInEx", "config");
            Directory.CreateDirectory(Paths.PluginPath);
            Directory.CreateDirectory(Paths.ConfigPath);
            List<BaseUnityPlugin> plugins = Chainloader.Start();

            BoxCollider ground = new GameObject("Ground") { layer = 11 }.AddComponent<BoxCollider>();
            ground.center = new Vector3(0f, -0.5f, 0f);
            ground.size = new Vector3(1000f, 1f, 1000f);
            new GameObject("ObjectDB").AddComponent<ObjectDB>();
            new GameObject("_NetScene").AddComponent<ZNetScene>();
            GameObject eye = new GameObject("Main Camera") { tag = "MainCamera" };
            eye.AddComponent<Camera>();
            eye.AddComponent<GameCamera>();
            Look(eye.transform, new[] { 0f, 2f, -10f, 0f, 0f, 0f });
            Player player = new GameObject("Player").AddComponent<Player>();
            Terminal terminal = new GameObject("Console").AddComponent<Terminal>();

            Piece selected = null;
            var keys = new HashSet<KeyCode>();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] word = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (word.Length == 0) continue;
                Console.WriteLine("> " + line.Trim());
                string argument = word.Length > 1 ? word[1] : "";
                KeyCode key;
                float degrees;
                float[] numbers;
                if (word[0] == "build")
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(argument);
                    Piece piece = prefab == null ? null : prefab.GetComponent<Piece>();
                    if (piece == null)
                    {
                        Console.WriteLine("No piece " + argument);
                        continue;
                    }
                    selected = piece;
                    player.SetSelectedPiece(piece);
                    Describe(piece);
                }
                else if (word[0] == "look" && Numbers(word, 6, out numbers)) Look(eye.transform, numbers);
                else if (word[0] == "key" && Enum.TryParse(argument, true, out key)) keys.Add(key);
                else if (word[0] == "hold" && argument.Length > 0) ZInput.Held.Add(argument);
                else if (word[0] == "release") ZInput.Held.Remove(argument);
                else if (word[0] == "rotate" && float.TryParse(argument, NumberStyles.Float, CultureInfo.InvariantCulture, out degrees)) player.RotatePlacement(degrees);
                else if (word[0] == "frame")
                {
                    Input.Down.UnionWith(keys);
                    keys.Clear();
                    player.UpdatePlacement(true);
                    // Each plug-in's OnGUI runs just once per frame here, after the placement
                    // update. Unity calls OnGUI several times per frame, with at least one layout
                    // event and one repaint event. So code that acts on every OnGUI call runs
                    // fewer times in this host than in the game.
                    foreach (BaseUnityPlugin plugin in plugins) Magic.Call(plugin, "OnGUI");
                    Input.Down.Clear();
                    GameObject ghost = Ghost.GetValue(player) as GameObject;
                    Console.WriteLine(ghost == null || !ghost.activeInHierarchy ? "Ghost not shown" : "Ghost " + Pose(ghost.transform));
                }
                else if (word[0] == "place")
                {
                    GameObject placed = player.PlacePiece(selected);
                    ZNetView view = placed == null ? null : placed.GetComponent<ZNetView>();
                    Console.WriteLine(placed == null ? "Nothing placed" : "Placed " + Pose(placed.transform) + " | " + (view == null ? "" : view.GetZDO().ToString()));
                }
                else if (word[0] == "remove") Console.WriteLine(player.RemovePiece() ? "Removed" : "Nothing to remove");
                else terminal.TryRunCommand(line);
            }
            foreach (BaseUnityPlugin plugin in plugins) UnityEngine.Object.Destroy(plugin.gameObject);
            return 0;
        }

        private static string F(float value) { return value.ToString("0.###", CultureInfo.InvariantCulture); }

        private static bool Numbers(string[] word, int count, out float[] numbers)
        {
            numbers = new float[count];
            for (int i = 0; i < count; i++)
                if (word.Length <= i + 1 || !float.TryParse(word[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out numbers[i])) return false;
            return true;
        }

        // The camera at x y z, aiming at tx ty tz.
        private static void Look(Transform eye, float[] n)
        {
            float dx = n[3] - n[0], dy = n[4] - n[1], dz = n[5] - n[2];
            eye.position = new Vector3(n[0], n[1], n[2]);
            eye.rotation = Quaternion.Euler(-(float)Math.Atan2(dy, Math.Sqrt(dx * dx + dz * dz)) / Mathf.Deg2Rad, (float)Math.Atan2(dx, dz) / Mathf.Deg2Rad, 0f);
        }

        private static string Pose(Transform t)
        {
            Vector3 forward = t.forward;
            return t.name + " at " + t.position + " turned " + F((float)Math.Atan2(forward.x, forward.z) / Mathf.Deg2Rad) + " scale " + t.localScale;
        }

        // The piece's description, cost, parts, LOD groups, colliders and snap points.
        private static void Describe(Piece piece)
        {
            Console.WriteLine("Piece " + piece.name + " \"" + piece.m_name + "\": " + piece.m_description);
            var cost = new List<string>();
            foreach (Piece.Requirement requirement in piece.m_resources) cost.Add(requirement.m_amount + " " + requirement.m_resItem.name);
            Console.WriteLine("Cost: " + string.Join(", ", cost) + " | comfort " + piece.m_comfort + " | scale " + piece.transform.localScale);
            float low = float.MaxValue, high = float.MinValue;
            foreach (Renderer renderer in piece.GetComponentsInChildren<Renderer>(true))
            {
                bool shown = true;
                for (Transform t = renderer.transform; t != piece.transform; t = t.parent) shown &= t.gameObject.activeSelf;
                Texture texture = renderer.sharedMaterial == null ? null : renderer.sharedMaterial.GetTexture("_MainTex");
                Bounds bounds = renderer.bounds;
                Console.WriteLine("Part " + renderer.name + (shown ? " shown" : " hidden") + " material \"" + (renderer.sharedMaterial == null ? "" : renderer.sharedMaterial.name) + "\" texture " + (texture == null ? "none" : texture.name + " " + texture.width + "x" + texture.height) + " height " + F(bounds.size.y));
                if (!shown) continue;
                low = Math.Min(low, bounds.min.y);
                high = Math.Max(high, bounds.max.y);
            }
            Console.WriteLine("Height " + F(high - low) + " m");
            foreach (LODGroup group in piece.GetComponentsInChildren<LODGroup>(true))
            {
                var levels = new List<string>();
                foreach (LOD lod in group.GetLODs()) levels.Add(F(lod.screenRelativeTransitionHeight) + "/" + lod.renderers.Length);
                Console.WriteLine("LODGroup on " + group.name + ": " + levels.Count + " levels " + string.Join(" ", levels));
            }
            foreach (Collider collider in piece.GetComponentsInChildren<Collider>(true)) Console.WriteLine("Collider " + collider.GetType().Name + " on " + collider.name);
            foreach (Transform t in piece.GetComponentsInChildren<Transform>(true))
                if (t.CompareTag("snappoint")) Console.WriteLine("Snap " + t.name + " at " + t.localPosition);
        }
    }
}
