/*
 * Turns a prefab whose spec names a family and a piece kind into a buildable statue module.
 * Configure validates the spec and sets Stone and optional Wood costs, support wear, comfort and a
 * description. It then replaces all snap points with one at the assembly datum plus one per family
 * joint height inside the figure's mesh. Joint heights come from FamilyJoints, which scans every
 * statue sidecar for the family's assembly_datum anchors and caches the result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CalroLor
{
    internal static class ModularPieces
    {
        /// <summary>
        /// Per-family joint lists; once a family is filled, the same list is returned without
        /// rescanning, so sidecars added later are not seen.
        /// </summary>
        private static readonly Dictionary<string, List<float>> s_joints =
            new Dictionary<string, List<float>>(StringComparer.Ordinal);

        // Collect the joint heights of a family from the "assembly_datum" snaps
        // of its sidecars: every distinct height above the datum, cached per family.
        private static List<float> FamilyJoints(string family)
        {
            List<float> cached;
            if (s_joints.TryGetValue(family, out cached)) return cached;
            List<float> heights = new List<float>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Plugin-folder sidecars are listed before the user models folder, so for a duplicate
            // model name the plugin copy is the one read.
            List<string> sidecars = new List<string>(Directory.GetFiles(BepInEx.Paths.PluginPath,
                "*.obj.statue.json", SearchOption.AllDirectories));
            string userModels = Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath,
                "DraravoStatues"), "models");
            if (Directory.Exists(userModels))
                sidecars.AddRange(Directory.GetFiles(userModels, "*.obj.statue.json",
                    SearchOption.AllDirectories));
            foreach (string data in sidecars)
            {
                string model = Path.GetFileName(data);
                // Strips the sidecar suffix, e.g. torso.obj.statue.json becomes torso.obj, the
                // name handed to ReadSpec.
                model = model.Substring(0, model.Length - ".statue.json".Length);
                if (!seen.Add(model)) continue; // first vendor copy of a name wins
                try
                {
                    AssetSpec spec = AssetFinish.ReadSpec(model);
                    if (spec == null || spec.family != family || spec.snaps == null) continue;
                    foreach (SnapAnchor anchor in spec.snaps)
                    {
                        if (anchor == null || anchor.name != "assembly_datum") continue;
                        float height = -anchor.y; // assembly frame is y-down
                        // Heights within 0.002 of zero are dropped because Configure always adds
                        // the datum itself at height 0.
                        if (height <= 0.002f)
                            continue;
                        // Heights closer than 0.002 count as one, e.g. 1.200 and 1.2015 yield a
                        // single joint.
                        if (!heights.Exists(delegate(float h) { return Mathf.Abs(h - height) < 0.002f; }))
                            heights.Add(height);
                    }
                }
                catch (Exception) { /* unreadable sidecar: it just is not a joint source */ }
            }
            s_joints[family] = heights;
            return heights;
        }

        // Read the live SupportWear.Off policy, falling back to a direct
        // vanilla read.
        private static bool SupportWearOff()
        {
            try
            {
                // The type and method are looked up by name. A missing type falls through to the
                // vanilla read without logging, while a failing call or non-bool result is logged
                // first.
                Type type = AccessTools.TypeByName("DraravoStatues.SupportWear");
                MethodInfo off = type == null ? null : AccessTools.Method(type, "Off");
                if (off != null) return (bool)off.Invoke(null, null);
            }
            catch (Exception ex)
            {
                Workshop.Instance.LogInfo("SupportWear.Off unavailable (" + ex.Message + "); falling back to a vanilla read.");
            }
            GameObject vanilla = ZNetScene.instance == null
                ? null : (ZNetScene.instance.GetPrefab("woodwall") ?? ZNetScene.instance.GetPrefab("wood_floor"));
            WearNTear wear = vanilla == null ? null : vanilla.GetComponent<WearNTear>();
            // Returns true only when a vanilla wall prefab (or, failing that, a floor prefab) is
            // found and its m_noSupportWear is false. Without a scene or prefab it returns false.
            return wear != null && !wear.m_noSupportWear;
        }
        internal static bool IsModule(AssetSpec spec)
        {
            return spec != null && !string.IsNullOrEmpty(spec.family) && !string.IsNullOrEmpty(spec.pieceKind);
        }
        internal static void Configure(GameObject root, AssetSpec spec)
        {
            if (!IsModule(spec)) return;
            // Invalid spec values and missing resources throw InvalidDataException rather than
            // leave the prefab partly configured.
            if (spec.figureHeight <= 0f || spec.assemblyHeight <= 0f || spec.stoneCost < 1) throw new InvalidDataException("Invalid modular dimensions or Stone cost");
            Piece piece = root.GetComponent<Piece>(); GameObject stonePrefab = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab("Stone");
            ItemDrop stone = stonePrefab == null ? null : stonePrefab.GetComponent<ItemDrop>();
            if (piece == null || stone == null) throw new InvalidDataException("Modular piece or Stone resource unavailable");
            GameObject woodPrefab = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab("Wood");
            ItemDrop wood = woodPrefab == null ? null : woodPrefab.GetComponent<ItemDrop>();
            var resources = new List<Piece.Requirement>(); resources.Add(new Piece.Requirement { m_resItem = stone, m_amount = spec.stoneCost, m_amountPerLevel = 0, m_recover = true });
            // Stone is required, but Wood is left out without error when its item prefab cannot be
            // found.
            if (spec.woodCost > 0 && wood != null) resources.Add(new Piece.Requirement { m_resItem = wood, m_amount = spec.woodCost, m_amountPerLevel = 0, m_recover = true });
            piece.m_resources = resources.ToArray(); piece.m_groundOnly = false;
            WearNTear wear = root.GetComponent<WearNTear>(); if (wear != null) wear.m_noSupportWear = SupportWearOff();
            // Only torso modules give comfort.
            piece.m_comfort = spec.pieceKind == "Torso" ? 1 : 0;
            string family = spec.family == "SpearSentinel" ? "Spear Guardian" : spec.family == "AxeSentinel" ? "Axe Guardian" : spec.family;
            string body = spec.pieceKind == "LowerBody" ? "lower body" : spec.pieceKind.ToLowerInvariant();
            piece.m_description = family + " " + body + ", carved in grey stone. " + spec.stoneCost + " Stone" + (spec.woodCost > 0 ? " and " + spec.woodCost + " Wood" : "") + " at every size. Match sizes when assembling the statue.";
            // The figure's mesh bounds decide which family joint heights get a
            // snap point beside the assembly datum.
            Transform figure = root.transform.Find("statue_figure");
            MeshFilter reference = figure == null ? null : figure.GetComponentInChildren<MeshFilter>();
            if (reference == null) throw new InvalidDataException("Module snap reference mesh missing");
            // Exactly one assembly_datum snap is required: a second one throws here, and having
            // none throws on the next line.
            SnapAnchor datum = null; if (spec.snaps != null) foreach (SnapAnchor anchor in spec.snaps) if (anchor != null && anchor.name == "assembly_datum") { if (datum != null) throw new InvalidDataException("Duplicate statue assembly datum"); datum = anchor; }
            if (datum == null) throw new InvalidDataException("Statue module requires one assembly_datum snap");
            // Existing snap markers are removed; only the datum and the joints snap.
            foreach (Transform child in root.GetComponentsInChildren<Transform>(true)) if (child != root.transform && child.CompareTag("snappoint")) { child.gameObject.tag = "Untagged"; UnityEngine.Object.Destroy(child.gameObject); }
            Mesh sharedMesh = reference.sharedMesh;
            // The figure mesh's vertical extent is measured relative to the datum. For example,
            // bounds -0.1..1.9 with datum.y 0.4 give -0.5..1.5, so a joint at 1.2 gets a snap and
            // one at 1.8 does not. A null mesh collapses the range to 0, leaving only the datum
            // snap.
            float minY = sharedMesh == null ? 0f : sharedMesh.bounds.min.y - datum.y, maxY = sharedMesh == null ? 0f : sharedMesh.bounds.max.y - datum.y;
            var heights = new List<float>(); heights.Add(0f);
            foreach (float joint in FamilyJoints(spec.family))
                if (joint >= minY - 0.002f && joint <= maxY + 0.002f &&
                    !heights.Exists(delegate(float h) { return Mathf.Abs(h - joint) < 0.002f; }))
                    heights.Add(joint);
            foreach (float height in heights)
            {
                // The entry that is exactly 0f becomes workshop_snap_assembly_datum, the child
                // AutoAlign.Datum looks for. Joints are named by their height to three decimals.
                GameObject snap = new GameObject("workshop_snap_" + (height == 0f ? datum.name : "joint_" + height.ToString("0.000", CultureInfo.InvariantCulture))) { tag = "snappoint", layer = root.layer };
                // The anchor is taken in the mesh's local space with x mirrored and raised by the
                // joint height. It is then converted to world space and back into root space, so
                // the snap lands right whatever transforms sit between the root and the mesh.
                Vector3 world = reference.transform.TransformPoint(new Vector3(-datum.x, datum.y + height, datum.z)); snap.transform.SetParent(root.transform, false); snap.transform.localPosition = root.transform.InverseTransformPoint(world);
            }
        }
    }
}
