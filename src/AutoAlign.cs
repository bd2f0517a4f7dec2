/*
 * Snaps a modular statue's placement ghost onto a matching module the camera is aimed at. After
 * each ghost update for the local player, the patch checks the ghost is an active module. Apply
 * then raycasts from the camera and takes the nearest piece that is not the ghost. If both share a
 * selection key, it copies the target's size tier and rotation and moves the ghost so their
 * assembly-datum snap children meet. Workshop.Selection and Workshop.HudText are written as side
 * effects, and any exception is swallowed.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CalroLor
{
    // While a module is being placed, the ghost lines up with the matching
    // module under the crosshair.
    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    internal static class AutoAlignPatch
    {
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            GameObject ghost = Workshop.GhostField == null ? null : Workshop.GhostField.GetValue(__instance) as GameObject;
            if (ghost == null || !ghost.activeInHierarchy || !Workshop.IsStatue(ghost)) return;
            Workshop.StatueInfo info;
            if (Workshop.Prefabs.TryGetValue(Workshop.Canonical(ghost.name), out info) && info.IsModule)
                AutoAlign.Apply(__instance, ghost, info);
        }
    }

    internal static class AutoAlign
    {
        private static readonly FieldInfo RayMask = AccessTools.Field(typeof(Player), "m_placeRayMask");

        internal static Transform Datum(GameObject go)
        {
            // Only direct children are searched; ModularPieces.Configure parents the datum snap
            // straight to the root under this name.
            foreach (Transform child in go.transform)
                if (child.name == "workshop_snap_assembly_datum") return child;
            return null;
        }
        internal static void Apply(Player player, GameObject ghost, Workshop.StatueInfo info)
        {
            try
            {
                // Holding either alternate-place button leaves the ghost where vanilla placed it.
                if (ZInput.GetButton("AltPlace") || ZInput.GetButton("JoyAltPlace")) return;
                if (GameCamera.instance == null || RayMask == null) return;
                int mask = (int)RayMask.GetValue(player);
                Transform cam = GameCamera.instance.transform;
                RaycastHit[] hits = Physics.RaycastAll(cam.position, cam.forward, 60f, mask);
                // RaycastAll returns hits in no set order, so they are sorted nearest first.
                Array.Sort(hits, delegate(RaycastHit a, RaycastHit b) { return a.distance.CompareTo(b.distance); });
                Piece target = null;
                foreach (RaycastHit hit in hits)
                {
                    if (hit.collider == null || hit.collider.transform.IsChildOf(ghost.transform)) continue;
                    // The first hit not on the ghost decides the target. If that object has no
                    // Piece parent, target stays null and alignment stops.
                    target = hit.collider.GetComponentInParent<Piece>();
                    break;
                }
                if (target == null || target.gameObject == ghost || !Workshop.IsStatue(target.gameObject)) return;
                Workshop.StatueInfo targetInfo;
                if (!Workshop.Prefabs.TryGetValue(Workshop.Canonical(target.gameObject.name), out targetInfo) ||
                    !targetInfo.IsModule || targetInfo.SelectionKey != info.SelectionKey) return;
                // Tier is the index of the multiplier nearest the target's size relative to its
                // standard scale. For example, local x 3 over standard x 2 gives 1.5, and the
                // index of the value closest to 1.5 wins; ties go to the earlier index.
                float ratio = targetInfo.StandardScale.x > 0f ? target.transform.localScale.x / targetInfo.StandardScale.x : 1f;
                int tier = 1;
                float best = float.MaxValue;
                for (int i = 0; i < Workshop.Multipliers.Length; i++)
                {
                    float diff = Mathf.Abs(Workshop.Multipliers[i] - ratio);
                    if (diff < best) { best = diff; tier = i; }
                }
                Workshop.Selection[info.SelectionKey] = tier;
                ghost.transform.localScale = info.StandardScale * Workshop.Multipliers[tier];
                ghost.transform.rotation = target.transform.rotation;
                Transform targetDatum = Datum(target.gameObject);
                Transform ghostDatum = Datum(ghost);
                if (targetDatum == null || ghostDatum == null) return;
                // Scale and rotation are set first so ghostDatum.position already reflects them.
                // Without both datums the ghost keeps them but is not moved and HudText is
                // untouched.
                ghost.transform.position += targetDatum.position - ghostDatum.position;
                Workshop.HudText = Workshop.Labels[tier] + "  |  lined up with the part you aim at  |  hold Shift to place freely";
            }
            catch (Exception) { /* placement assist must never break building */ }
        }
    }
}
