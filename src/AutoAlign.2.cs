using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CalroLor
{
    // When a ghost hovers another imported module with the same selection key, align to that statue: adopt its
    // scale, orientation and snap datum, then place the datums together. Holding the alternate-place button keeps
    // the ordinary preview for free positioning.
    internal static class AutoAlign
    {
        private static readonly FieldInfo RayMask = AccessTools.Field(typeof(Player), "m_placeRayMask");

        /// <summary>
        /// Searches direct children only; a datum nested deeper is not found and yields null.
        /// </summary>
        internal static Transform Datum(GameObject go)
        {
            foreach (Transform t in go.transform)
            {
                if (t.name == "workshop_snap_assembly_datum")
                {
                    return t;
                }
            }
            return null;
        }

        internal static void Apply(Player player, GameObject ghost, Workshop.StatueInfo info)
        {
            try
            {
                // Holding the game's own alternate-place button: free placement.
                if (ZInput.GetButton("AltPlace") || ZInput.GetButton("JoyAltPlace"))
                {
                    return;
                }
                if (GameCamera.instance == null || RayMask == null)
                {
                    return;
                }
                // The mask is read per call from the player's private field, so the ray hits
                // exactly what normal placement would hit.
                int mask = (int)RayMask.GetValue(player);
                Transform cam = GameCamera.instance.transform;
                RaycastHit[] hits = Physics.RaycastAll(cam.position, cam.forward, 60f, mask);
                // RaycastAll returns hits in no set order; sorting by distance makes the first
                // usable hit the nearest one.
                Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
                Piece target = null;
                foreach (RaycastHit h in hits)
                {
                    // Skip the ghost's own colliders, otherwise the ghost would always be the
                    // nearest thing under the cursor.
                    if (h.collider == null || h.collider.transform.IsChildOf(ghost.transform))
                    {
                        continue;
                    }
                    target = h.collider.GetComponentInParent<Piece>();
                    // Only the nearest non-ghost hit counts; a non-statue in front blocks
                    // alignment instead of letting the ray see through it.
                    break;
                }
                if (target == null || target.gameObject == ghost || !Workshop.IsStatue(target.gameObject))
                {
                    return;
                }
                Workshop.StatueInfo th;
                // Both parts must be modules sharing one selection key, so a part never lines up
                // with an unrelated statue.
                if (!Workshop.Prefabs.TryGetValue(Workshop.Canonical(target.gameObject.name), out th)
                    || !th.IsModule || th.SelectionKey != info.SelectionKey)
                {
                    return;
                }
                // Adopt the hovered statue's size: from its actual scale, else the standard size.
                float mult = th.StandardScale.x > 0f ? target.transform.localScale.x / th.StandardScale.x : 1f;
                // Picks the preset nearest the target's ratio. Example: presets 0.5, 1, 2 and a
                // target at 1.8 times standard size picks index 2 (distance 0.2).
                int sel = 1;
                float best = float.MaxValue;
                for (int i = 0; i < Workshop.Multipliers.Length; i++)
                {
                    float d = Mathf.Abs(Workshop.Multipliers[i] - mult);
                    if (d < best)
                    {
                        best = d;
                        sel = i;
                    }
                }
                // Storing the chosen index keeps the player's size selection in step with what the
                // ghost now shows.
                Workshop.Selection[info.SelectionKey] = sel;
                ghost.transform.localScale = info.StandardScale * Workshop.Multipliers[sel];
                ghost.transform.rotation = target.transform.rotation;
                Transform anchor = Datum(target.gameObject), mine = Datum(ghost);
                if (anchor == null || mine == null)
                {
                    return;
                }
                // Scale and rotation are set first, so the ghost's datum has its final world
                // position before the offset is taken.
                ghost.transform.position += anchor.position - mine.position;
                Workshop.HudText = Workshop.Labels[sel] + "  |  lined up with the part you aim at  |  hold Shift to place freely";
            }
            catch (Exception)
            {
            }
        }
    }

    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    internal static class AutoAlignPatch
    {
        /// <summary>
        /// Runs after the game positions the ghost each frame, so these changes override the normal
        /// preview.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer)
            {
                return;
            }
            GameObject ghost = Workshop.GhostField == null ? null : Workshop.GhostField.GetValue(__instance) as GameObject;
            if (ghost == null || !ghost.activeInHierarchy || !Workshop.IsStatue(ghost))
            {
                return;
            }
            Workshop.StatueInfo info;
            if (Workshop.Prefabs.TryGetValue(Workshop.Canonical(ghost.name), out info) && info.IsModule)
            {
                AutoAlign.Apply(__instance, ghost, info);
            }
        }
    }
}
