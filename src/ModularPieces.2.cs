/*
 * Turns statue specs that declare a family and a pieceKind into modular building pieces, and
 * refunds the recorded paid Stone when such pieces drop their resources. Configure checks the spec
 * and sets a single Stone requirement, comfort and a description. It then replaces every snappoint
 * child with new snap points at the assembly_datum and at each joint height found in other specs
 * of the same family. FamilyJoints scans the spec sidecar files once per family and caches the
 * result. PaidStoneRefund is a Harmony patch that swaps a statue's requirement for the amount
 * stored in its ZDO and puts the declared requirement back in a finalizer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CalroLor
{
    internal static class ModularPieces
    {
        /// <summary>
        /// Per-family cache of joint heights with case-sensitive keys. An empty list is cached too,
        /// and nothing in this class clears the cache, so specs added after a family's first lookup
        /// are not seen.
        /// </summary>
        private static readonly Dictionary<string, List<float>> s_joints = new Dictionary<string, List<float>>(StringComparer.Ordinal);

        /// <summary>
        /// Collects the heights above the datum where other modules of the family join, by negating
        /// each assembly_datum snap's y: a datum at y = -1.2 gives 1.2. Offsets of 0.002 or less
        /// are dropped, and so is any offset within 0.002 of one already kept.
        /// </summary>
        private static List<float> FamilyJoints(string family)
        {
            List<float> offsets;
            if (s_joints.TryGetValue(family, out offsets)) return offsets;
            offsets = new List<float>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Model names are deduplicated case-insensitively, so a name found in both the plugin
            // folder and the sidecar folder is passed to ReadSpec only once.
            var paths = new List<string>(Directory.GetFiles(Paths.PluginPath, "*.obj.statue.json", SearchOption.AllDirectories));
            var sidecarDirectory = Path.Combine(Path.Combine(Paths.ConfigPath, "DraravoStatues"), "models");
            if (Directory.Exists(sidecarDirectory))
                paths.AddRange(Directory.GetFiles(sidecarDirectory, "*.obj.statue.json", SearchOption.AllDirectories));
            foreach (string path in paths)
            {
                string model = Path.GetFileName(path);
                // Strips only the .statue.json suffix, so torso.obj.statue.json gives torso.obj.
                model = model.Substring(0, model.Length - ".statue.json".Length);
                if (!seen.Add(model)) continue;
                // Any exception while reading or walking a spec skips that file only, and the scan
                // of the other files goes on.
                try
                {
                    AssetSpec spec = AssetFinish.ReadSpec(model);
                    if (spec == null || spec.family != family || spec.snaps == null) continue;
                    foreach (SnapAnchor anchor in spec.snaps)
                    {
                        if (anchor == null || anchor.name != "assembly_datum") continue;
                        float offset = -anchor.y;
                        if (offset > 0.002f && !offsets.Exists(h => Mathf.Abs(h - offset) < 0.002f)) offsets.Add(offset);
                    }
                }
                catch (Exception) { }
            }
            s_joints[family] = offsets;
            return offsets;
        }

        // Prefer the statue mod's own support-wear policy; fall back to
        // reading a vanilla building piece when it is unavailable.
        private static bool SupportWearOff()
        {
            // A missing type or Off method falls through to the vanilla read without logging. Only
            // a thrown exception is logged, including the case where Off does not return a bool.
            try
            {
                Type supportWear = AccessTools.TypeByName("DraravoStatues.SupportWear");
                var off = supportWear == null ? null : AccessTools.Method(supportWear, "Off");
                if (off != null) return (bool)off.Invoke(null, null);
            }
            catch (Exception ex)
            {
                Workshop.Instance.LogInfo("SupportWear.Off unavailable (" + ex.Message + "); falling back to a vanilla read.");
            }
            // Tries woodwall, then wood_floor. With no scene, no prefab or no WearNTear, the
            // result is false.
            GameObject reference = ZNetScene.instance == null ? null : (ZNetScene.instance.GetPrefab("woodwall") ?? ZNetScene.instance.GetPrefab("wood_floor"));
            WearNTear wear = reference == null ? null : reference.GetComponent<WearNTear>();
            return wear != null && !wear.m_noSupportWear;
        }

        /// <summary>
        /// Specs without both values leave Configure without effect.
        /// </summary>
        internal static bool IsModule(AssetSpec spec)
        {
            return spec != null && !string.IsNullOrEmpty(spec.family) && !string.IsNullOrEmpty(spec.pieceKind);
        }

        /// <summary>
        /// Throws InvalidDataException when the dimensions or Stone cost are invalid, when the
        /// Piece, the Stone item or the figure mesh is missing, or when there is not exactly one
        /// assembly_datum.
        /// </summary>
        internal static void Configure(GameObject root, AssetSpec spec)
        {
            if (!IsModule(spec)) return;
            if (spec.figureHeight <= 0f || spec.assemblyHeight <= 0f || spec.stoneCost < 1)
                throw new InvalidDataException("Invalid modular dimensions or Stone cost");
            Piece piece = root.GetComponent<Piece>();
            GameObject stonePrefab = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab("Stone");
            ItemDrop stone = stonePrefab == null ? null : stonePrefab.GetComponent<ItemDrop>();
            if (piece == null || stone == null) throw new InvalidDataException("Modular piece or Stone resource unavailable");
            // Replaces all declared requirements with one Stone cost that does not grow per level
            // and can be recovered.
            piece.m_resources = new[] { new Piece.Requirement { m_resItem = stone, m_amount = spec.stoneCost, m_amountPerLevel = 0, m_recover = true } };
            piece.m_groundOnly = false;
            WearNTear wear = root.GetComponent<WearNTear>();
            if (wear != null) wear.m_noSupportWear = SupportWearOff();
            // Only Torso pieces give comfort.
            piece.m_comfort = spec.pieceKind == "Torso" ? 1 : 0;
            // Two family names get display names, and any other family is shown verbatim.
            string subject = spec.family == "SpearSentinel" ? "Spear Guardian" : spec.family == "AxeSentinel" ? "Axe Guardian" : spec.family;
            string part = spec.pieceKind == "LowerBody" ? "lower body" : spec.pieceKind.ToLowerInvariant();
            piece.m_description = subject + " " + part + ", carved in grey stone. " + spec.stoneCost + " Stone at every size. Match sizes when assembling the statue.";
            Transform figure = root.transform.Find("statue_figure");
            MeshFilter visual = figure == null ? null : figure.GetComponentInChildren<MeshFilter>();
            if (visual == null) throw new InvalidDataException("Module snap reference mesh missing");
            // Exactly one assembly_datum is allowed: a second one throws inside the loop, and
            // having none throws after it.
            SnapAnchor designerDatum = null;
            if (spec.snaps != null)
                foreach (SnapAnchor snap in spec.snaps)
                    if (snap != null && snap.name == "assembly_datum")
                    {
                        if (designerDatum != null) throw new InvalidDataException("Duplicate statue assembly datum");
                        designerDatum = snap;
                    }
            if (designerDatum == null) throw new InvalidDataException("Statue module requires one assembly_datum snap");
            // Includes inactive children, and excludes the root itself even if it is tagged.
            foreach (Transform child in root.GetComponentsInChildren<Transform>(true))
                if (child != root.transform && child.CompareTag("snappoint"))
                {
                    child.gameObject.tag = "Untagged";
                    // Retag before removal so hammer/preview framework code does
                    // not keep inspecting it before Unity finalizes destruction.
                    UnityEngine.Object.Destroy(child.gameObject);
                }
            Mesh mesh = visual.sharedMesh;
            // These values are the mesh's vertical extent measured from the datum. With a null
            // mesh both are 0, and only the datum snap gets created, because every family joint is
            // above 0.002.
            float minimum = mesh == null ? 0f : mesh.bounds.min.y - designerDatum.y;
            float maximum = mesh == null ? 0f : mesh.bounds.max.y - designerDatum.y;
            // The datum is always a snap. Family joints are added only if they lie within the mesh
            // span (±0.002) and are not near-duplicates. Example: datum y 0.5 and mesh y from 0 to
            // 2 give a span of -0.5 to 1.5, so of joints 1.2 and 1.8 only 1.2 is kept.
            var joints = new List<float> { 0f };
            foreach (float joint in FamilyJoints(spec.family))
                if (joint >= minimum - 0.002f && joint <= maximum + 0.002f && !joints.Exists(h => Mathf.Abs(h - joint) < 0.002f)) joints.Add(joint);
            foreach (float joint in joints)
            {
                // The 0 entry is named after the datum, and other entries use joint_ plus three
                // decimals, for example workshop_snap_joint_1.200.
                GameObject point = new GameObject("workshop_snap_" + (joint == 0f ? designerDatum.name : "joint_" + joint.ToString("0.000", CultureInfo.InvariantCulture))) { tag = "snappoint", layer = root.layer };
                // Place the snap through the mesh's own transform so the
                // asset's scale and rotation are respected.
                Vector3 asset = visual.transform.TransformPoint(new Vector3(-designerDatum.x, designerDatum.y + joint, designerDatum.z));
                // x is negated just as ObjData.Parse negates OBJ x, and each joint raises the
                // point by its height above the datum. After parenting, the localPosition is set
                // through the root's inverse transform, so the snap keeps the computed world
                // point.
                point.transform.SetParent(root.transform, false);
                point.transform.localPosition = root.transform.InverseTransformPoint(asset);
            }
        }
    }

    // For statues with a recorded paid Stone amount, refund that amount
    // instead of the declared cost, restoring the declaration afterwards.
    [HarmonyPatch(typeof(Piece), "DropResources")]
    internal static class PaidStoneRefund
    {
        /// <summary>
        /// Runs before DropResources and swaps in a one-entry Stone requirement holding the amount
        /// stored under draravo_statue_stone_paid. The original array goes to the finalizer through
        /// __state. Example: declared 12 and recorded 8 drops 8. A non-statue, a missing ZDO, a
        /// missing key (-1), or anything other than a single Stone entry leaves __state null and
        /// the piece unchanged.
        /// </summary>
        private static void Prefix(Piece __instance, out Piece.Requirement[] __state)
        {
            __state = null;
            if (!Workshop.IsStatue(__instance.gameObject)) return;
            ZNetView view = __instance.GetComponent<ZNetView>();
            ZDO zdo = view == null ? null : view.GetZDO();
            if (zdo == null) return;
            int paid = zdo.GetInt("draravo_statue_stone_paid", -1);
            if (paid < 0 || __instance.m_resources == null || __instance.m_resources.Length != 1) return;
            Piece.Requirement native = __instance.m_resources[0];
            if (native.m_resItem == null || native.m_resItem.gameObject.name != "Stone") return;
            __state = __instance.m_resources;
            __instance.m_resources = new[] { new Piece.Requirement { m_resItem = native.m_resItem, m_amount = paid, m_amountPerLevel = 0, m_recover = native.m_recover } };
        }

        /// <summary>
        /// Harmony runs this after DropResources even when it throws, so the declared requirements
        /// come back either way. Returning __exception unchanged lets any exception propagate.
        /// </summary>
        private static Exception Finalizer(Exception __exception, Piece __instance, Piece.Requirement[] __state)
        {
            if (__state != null) __instance.m_resources = __state;
            return __exception;
        }
    }
}
