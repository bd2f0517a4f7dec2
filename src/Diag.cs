/*
 * Adds a vst_lod console command that reports, and can force, level-of-detail state for statue
 * pieces near the camera. Registration runs after the terminal initialises, and the handler sends
 * Run's report to both the plugin log and the console. Run parses an optional radius and action,
 * then lists each statue Piece within range with its LODGroups and renderers. For each group it
 * also shows a hand-computed screen height and the LOD level that estimate selects. Forced levels
 * are remembered in a static map so later runs can show and undo them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace CalroLor
{
    internal static class Diag
    {
        /// <summary>
        /// Maps LODGroup instance IDs to the level this session forced on them. Being static,
        /// entries persist between command runs until an auto action removes them.
        /// </summary>
        private static readonly Dictionary<int, int> forced = new Dictionary<int, int>();

        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        internal static class Register
        {
            [HarmonyPostfix]
            private static void Postfix()
            {
                try
                {
                    new Terminal.ConsoleCommand("vst_lod", "Statue Workshop: renderer/LOD state of statues near the camera. " +
                        "vst_lod [radius m, default 40, max 300] [0|1|2|auto = force a LOD level for this session / back to normal] (also written to the BepInEx log)",
                        delegate(Terminal.ConsoleEventArgs args)
                        {
                            try
                            {
                                // The report goes to the plugin log, then is split on newlines so
                                // each row becomes its own console line.
                                string report = Run(args.Args);
                                Workshop.Instance.LogInfo(report);
                                foreach (string line in report.Split('\n')) args.Context.AddString(line);
                            }
                            catch (Exception e) { args.Context.AddString("vst_lod failed: " + e.Message); }
                        });
                }
                catch (Exception e)
                {
                    // A failed registration is only logged, so terminal initialisation carries on
                    // without the command.
                    Workshop.Instance.LogInfo("vst_lod not registered: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Prints up to three decimals in invariant culture, e.g. 1.23456 becomes 1.235 and 2 stays
        /// 2.
        /// </summary>
        private static string F(float v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }
        private static string V(Vector3 v) { return "(" + F(v.x) + "," + F(v.y) + "," + F(v.z) + ")"; }

        private static string Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            Camera cam = Camera.main;
            if (player == null || cam == null) return "vst_lod: load a world first.";
            float radius = 40f;
            // -2 means report only, -1 means restore automatic LOD, and 0 or more forces that
            // level.
            int forceTo = -2;
            if (args != null && args.Length > 1)
            {
                float r;
                if (!float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out r))
                    return "vst_lod: usage vst_lod [radius m] [0|1|2|auto]";
                // Any parsable radius is accepted and clamped, e.g. 500 becomes 300 and 0 becomes
                // 1.
                radius = Mathf.Clamp(r, 1f, 300f);
            }
            if (args != null && args.Length > 2)
            {
                string action = args[2].Trim().ToLowerInvariant();
                if (action == "auto" || action == "off" || action == "-1") forceTo = -1;
                else
                {
                    int level;
                    // Levels 0 to 7 pass this check; each group later clamps the value to its own
                    // last level.
                    if (int.TryParse(action, NumberStyles.Integer, CultureInfo.InvariantCulture, out level) && level >= 0 && level <= 7) forceTo = level;
                    else return "vst_lod: level must be 0, 1, 2 or auto";
                }
            }
            StringBuilder sb = new StringBuilder();
            int found = 0, changed = 0;
            sb.Append("vst_lod radius=").Append(F(radius)).Append(" m fov=").Append(F(cam.fieldOfView))
                .Append(" screenH=").Append(Screen.height)
                .Append(" lodBias=").Append(F(QualitySettings.lodBias))
                .Append(" maxLOD=").Append(QualitySettings.maximumLODLevel)
                .Append(forceTo == -2 ? "" : (forceTo == -1 ? " action=auto" : " action=force " + forceTo))
                .Append('\n');
            Piece[] pieces = UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None);
            for (int i = 0; i < pieces.Length; i++)
            {
                Piece piece = pieces[i];
                if (!Workshop.IsStatue(piece.gameObject)) continue;
                float d = Vector3.Distance(piece.transform.position, cam.transform.position);
                if (d > radius) continue;
                found++;
                sb.Append(Workshop.Canonical(piece.name)).Append(" d=").Append(F(d))
                    .Append(" pos=").Append(V(piece.transform.position))
                    .Append(" scale=").Append(V(piece.transform.localScale))
                    .Append(" active=").Append(piece.gameObject.activeInHierarchy).Append('\n');
                LODGroup[] groups = piece.GetComponentsInChildren<LODGroup>(true);
                for (int g = 0; g < groups.Length; g++)
                {
                    LODGroup group = groups[g];
                    LOD[] levels = group.GetLODs();
                    int key = group.GetInstanceID();
                    if (forceTo == -1)
                    {
                        group.ForceLOD(-1);
                        // ForceLOD(-1) is applied to every group in range, but changed counts only
                        // groups this session had forced.
                        if (forced.Remove(key)) changed++;
                    }
                    else if (forceTo >= 0 && levels.Length > 0)
                    {
                        // A level past the group's end is clamped, e.g. forcing 7 on a three-level
                        // group applies 2.
                        int apply = Mathf.Min(forceTo, levels.Length - 1);
                        group.ForceLOD(apply);
                        forced[key] = apply;
                        changed++;
                    }
                    // Manual reproduction of LODGroup's screen-height estimate.
                    float size = group.size * Mathf.Max(Mathf.Abs(group.transform.lossyScale.x),
                        Mathf.Max(Mathf.Abs(group.transform.lossyScale.y), Mathf.Abs(group.transform.lossyScale.z)));
                    Vector3 reference = group.transform.TransformPoint(group.localReferencePoint);
                    float dist = Vector3.Distance(reference, cam.transform.position);
                    // Screen height is world size over the view height at that distance. For
                    // example, size 4 m at 20 m with a 60° field of view gives 4 / (2·20·tan 30°)
                    // ≈ 0.173, and lodBias 2 raises it to 0.346. The 0.01 floor avoids dividing by
                    // zero when the camera sits on the reference point.
                    float screenHeight = size / (2f * Mathf.Max(0.01f, dist) * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad));
                    float estimated = screenHeight * QualitySettings.lodBias;
                    int estimatedLevel = -1;
                    // The scan starts at maximumLODLevel, clamped into the group's range, and
                    // takes the first level whose transition height the estimate reaches. If none
                    // qualifies, or the group has no levels, the report says culled.
                    for (int level = Mathf.Clamp(QualitySettings.maximumLODLevel, 0, Mathf.Max(0, levels.Length - 1)); level < levels.Length; level++)
                    {
                        if (estimated >= levels[level].screenRelativeTransitionHeight) { estimatedLevel = level; break; }
                    }
                    int forcedLevel;
                    bool isForced = forced.TryGetValue(key, out forcedLevel);
                    sb.Append("  LODGroup on ").Append(group.name)
                        .Append(" enabled=").Append(group.enabled)
                        .Append(" size=").Append(F(group.size)).Append(" (").Append(F(size)).Append(" m)")
                        .Append(" ref=").Append(V(reference))
                        .Append(" screen=").Append(F(screenHeight)).Append(" (").Append(Mathf.RoundToInt(screenHeight * Screen.height)).Append(" px)")
                        .Append(" est_level=").Append(estimatedLevel < 0 ? "culled" : estimatedLevel.ToString(CultureInfo.InvariantCulture))
                        .Append(" forced=").Append(isForced ? forcedLevel.ToString(CultureInfo.InvariantCulture) : "no").Append(" levels:");
                    foreach (LOD lod in levels)
                        sb.Append(' ').Append(F(lod.screenRelativeTransitionHeight)).Append('/').Append(lod.renderers.Length);
                    sb.Append('\n');
                }
                Renderer[] renderers = piece.GetComponentsInChildren<Renderer>(true);
                for (int ri = 0; ri < renderers.Length; ri++)
                {
                    Renderer r = renderers[ri];
                    // Inactive renderers are skipped unless their names start with the statue or
                    // workshop prefixes, so the mod's hidden parts still appear.
                    if (!r.gameObject.activeInHierarchy && !r.name.StartsWith("statue", StringComparison.Ordinal) && !r.name.StartsWith("workshop", StringComparison.Ordinal)) continue;
                    MeshFilter mf = r.GetComponent<MeshFilter>();
                    sb.Append("  ").Append(r.name)
                        .Append(" on=").Append(r.enabled).Append(" act=").Append(r.gameObject.activeInHierarchy)
                        .Append(" visible=").Append(r.isVisible)
                        .Append(" layer=").Append(LayerMask.LayerToName(r.gameObject.layer))
                        .Append(" bounds=").Append(V(r.bounds.center)).Append('+').Append(V(r.bounds.size))
                        .Append(" mesh=").Append(mf != null && mf.sharedMesh != null ? mf.sharedMesh.vertexCount + "v" : "none")
                        .Append(" mat=").Append(r.sharedMaterial != null ? r.sharedMaterial.shader.name : "none")
                        .Append('\n');
                }
            }
            // With nothing in range, the header line is kept and the not-found line takes the
            // place of the force summary.
            if (found == 0) return sb.Append("vst_lod: no Draravo statue within ").Append(F(radius)).Append(" m.").ToString();
            // The summary appears only when an action was given; changed counts the groups forced
            // or restored in this run.
            if (forceTo != -2)
                sb.Append(forceTo == -1 ? "auto restored on " : "forced level " + forceTo + " on ").Append(changed).Append(" LODGroup(s) - runtime only, not saved.\n");
            return sb.ToString().TrimEnd();
        }

    }
}
