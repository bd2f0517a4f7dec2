using System;
using System.Globalization;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CalroLor
{
    // In-game console command (vst_lod) reporting the renderer / LOD state of the nearby workshop statues.
    internal static class Diag
    {
        /// <summary>
        /// Invariant culture keeps decimal points in the report regardless of the player's locale.
        /// </summary>
        private static string F(float v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }
        private static string V(Vector3 v) { return "(" + F(v.x) + "," + F(v.y) + "," + F(v.z) + ")"; }

        private static string Run()
        {
            Player player = Player.m_localPlayer;
            Camera cam = Camera.main;
            if (player == null || cam == null)
            {
                return "vst_lod: load a world first.";
            }
            var sb = new StringBuilder();
            int n = 0;
            foreach (Piece piece in UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None))
            {
                if (!Workshop.IsStatue(piece.gameObject))
                {
                    continue;
                }
                float dist = Vector3.Distance(piece.transform.position, cam.transform.position);
                // Only statues within 40 m of the camera are listed, keeping the report short.
                if (dist > 40f)
                {
                    continue;
                }
                n++;
                sb.Append(Workshop.Canonical(piece.name)).Append(" d=").Append(F(dist))
                    .Append(" pos=").Append(V(piece.transform.position))
                    .Append(" scale=").Append(V(piece.transform.localScale))
                    .Append(" active=").Append(piece.gameObject.activeInHierarchy).Append('\n');

                foreach (LODGroup lg in piece.GetComponentsInChildren<LODGroup>(true))
                {
                    // The largest absolute axis scale turns the LODGroup's local size into metres,
                    // as LOD selection does.
                    float maxScale = Mathf.Max(Mathf.Abs(lg.transform.lossyScale.x),
                        Mathf.Max(Mathf.Abs(lg.transform.lossyScale.y), Mathf.Abs(lg.transform.lossyScale.z)));
                    float worldSize = lg.size * maxScale;
                    Vector3 worldRef = lg.transform.TransformPoint(lg.localReferencePoint);
                    float worldDist = Vector3.Distance(worldRef, cam.transform.position);
                    // Screen-relative height of the group. Example: 2 m at 10 m with a 60° field
                    // of view gives 2 / (2·10·0.577) ≈ 0.173. The 0.01 floor avoids dividing by
                    // zero when the camera sits on the point.
                    float screen = worldSize / (2f * Mathf.Max(0.01f, worldDist) * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad));
                    sb.Append("  LODGroup on ").Append(lg.name)
                        .Append(" enabled=").Append(lg.enabled)
                        .Append(" size=").Append(F(lg.size)).Append(" (").Append(F(worldSize)).Append(" m)")
                        .Append(" ref=").Append(V(worldRef)).Append(" screen=").Append(F(screen))
                        .Append(" levels:");
                    foreach (LOD lod in lg.GetLODs())
                    {
                        // Each level prints as transition height / renderer count.
                        sb.Append(' ').Append(F(lod.screenRelativeTransitionHeight)).Append('/').Append(lod.renderers.Length);
                    }
                    sb.Append('\n');
                }

                foreach (Renderer r in piece.GetComponentsInChildren<Renderer>(true))
                {
                    // Inactive renderers are listed only when named like statue or workshop parts,
                    // so hidden statue meshes still show up.
                    if (!r.gameObject.activeInHierarchy && !r.name.StartsWith("statue", StringComparison.Ordinal) && !r.name.StartsWith("workshop", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    MeshFilter mf = r.GetComponent<MeshFilter>();
                    sb.Append("  ").Append(r.name)
                        .Append(" on=").Append(r.enabled)
                        .Append(" act=").Append(r.gameObject.activeInHierarchy)
                        .Append(" visible=").Append(r.isVisible)
                        .Append(" layer=").Append(LayerMask.LayerToName(r.gameObject.layer))
                        .Append(" bounds=").Append(V(r.bounds.center)).Append('+').Append(V(r.bounds.size))
                        .Append(" mesh=").Append(mf != null && mf.sharedMesh != null ? mf.sharedMesh.vertexCount + "v" : "none")
                        .Append(" mat=").Append(r.sharedMaterial != null ? r.sharedMaterial.shader.name : "none")
                        .Append('\n');
                }
            }
            return n == 0 ? "vst_lod: no Draravo statue within 40 m." : sb.ToString().TrimEnd();
        }

        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        internal static class Register
        {
            [HarmonyPostfix]
            private static void Postfix()
            {
                try
                {
                    // Registration sits in its own try so a failure only loses the command, not
                    // the terminal setup.
                    new Terminal.ConsoleCommand("vst_lod", "Statue Workshop: renderer/LOD state of statues within 40 m (also written to the BepInEx log)",
                        args =>
                        {
                            try
                            {
                                string report = Diag.Run();
                                Workshop.Instance.LoggerForImport(report);
                                // The console takes one line per call, so the report is split on
                                // newlines.
                                foreach (string line in report.Split('\n'))
                                {
                                    args.Context.AddString(line);
                                }
                            }
                            catch (Exception ex)
                            {
                                args.Context.AddString("vst_lod failed: " + ex.Message);
                            }
                        });
                }
                catch (Exception ex)
                {
                    Workshop.Instance.LoggerForImport("vst_lod not registered: " + ex.Message);
                }
            }
        }
    }
}
