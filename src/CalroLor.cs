/*
 * Gives imported statue models a custom stone finish and, when enabled, distance-based detail
 * levels, driven by a JSON metadata file that ModelFiles.Find locates from the model's file name.
 * Apply finds that file and builds one material per metadata path, cached in Materials. It assigns
 * that material to every renderer under the statue_figure child. For own-base or modular specs it
 * also hides plinth parts, rescales and grounds the figure, and rewrites its colliders. AddLods
 * then loads extra meshes through a loader found by reflection and wires them into an LODGroup,
 * while WorkshopObjImport is a Harmony prefix that builds meshes with authored UVs for workshop
 * OBJ data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CalroLor
{
    internal static class AssetFinish
    {
        /// <summary>
        /// Built materials, keyed by metadata file path plus "#lodN" keys for LOD variants, with
        /// case-insensitive keys. Once stored, a material is reused for every later piece with that
        /// metadata, even though the spec is parsed again on each call.
        /// </summary>
        private static readonly Dictionary<string, Material> Materials = new Dictionary<string, Material>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Loaded textures, keyed by full path plus "|lin" or "|srgb", so one image used both as
        /// color and as linear data gets two entries.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Textures = new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Parses the finish metadata without touching any scene object. Returns null for names not
        /// ending in .obj or with no metadata match, and throws when the search finds more than one
        /// file.
        /// </summary>
        internal static AssetSpec ReadSpec(string model)
        {
            if (string.IsNullOrEmpty(model) || !model.EndsWith(".obj", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            // The search key is the bare file name with ".statue.json" appended, so
            // "figures/owl.obj" looks for "owl.obj.statue.json".
            string[] metaFiles = ModelFiles.Find(Path.GetFileName(model) + ".statue.json");
            if (metaFiles.Length == 0)
            {
                return null;
            }
            if (metaFiles.Length != 1)
            {
                throw new InvalidDataException("Ambiguous statue finish metadata for " + model);
            }
            return SpecReader.Asset(File.ReadAllText(metaFiles[0]));
        }

        /// <summary>
        /// Returns false and leaves the piece untouched when the model is not an .obj or has no
        /// metadata; any malformed input after that point throws instead.
        /// </summary>
        internal static bool Apply(GameObject piece, string model)
        {
            if (string.IsNullOrEmpty(model) || !model.EndsWith(".obj", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            string[] metaFiles = ModelFiles.Find(Path.GetFileName(model) + ".statue.json");
            if (metaFiles.Length == 0)
            {
                return false;
            }
            if (metaFiles.Length != 1)
            {
                throw new InvalidDataException("Ambiguous statue finish metadata for " + model);
            }
            string meta = metaFiles[0];
            string dir = Path.GetDirectoryName(meta);
            AssetSpec spec = SpecReader.Asset(File.ReadAllText(meta));
            if (spec == null)
            {
                throw new InvalidDataException("Empty statue finish metadata");
            }
            Transform figure = piece.transform.Find("statue_figure");
            if (figure == null)
            {
                throw new InvalidDataException("Statue figure transform missing");
            }
            Renderer[] renderers = figure.GetComponentsInChildren<Renderer>(true);
            Material mat;
            // The material is built only on the first use of this metadata path, so the
            // renderer-count check below runs only then; later calls go straight to assignment.
            if (!Materials.TryGetValue(meta, out mat))
            {
                if (renderers.Length == 0)
                {
                    throw new InvalidDataException("No figure renderer");
                }
                // Copies the first renderer's material so its shader and other settings carry
                // over; only the copy is edited.
                mat = new Material(renderers[0].sharedMaterial);
                mat.name = "Workshop carved stone";
                if (mat.HasProperty("_Color")) mat.SetColor("_Color", new Color(spec.tintR, spec.tintG, spec.tintB, 1.0f));
                Texture2D albedo = LoadTexture(dir, spec.albedo, false);
                if (albedo != null && mat.HasProperty("_MainTex"))
                {
                    mat.SetTexture("_MainTex", albedo);
                    mat.SetTextureScale("_MainTex", Vector2.one);
                    mat.SetTextureOffset("_MainTex", Vector2.zero);
                }
                Texture2D normal = LoadTexture(dir, spec.normal, true);
                if (normal != null && mat.HasProperty("_BumpMap"))
                {
                    mat.SetTexture("_BumpMap", normal);
                    mat.SetTextureScale("_BumpMap", Vector2.one);
                    mat.SetTextureOffset("_BumpMap", Vector2.zero);
                    mat.EnableKeyword("_NORMALMAP");
                }
                // Float skips missing properties, so smoothness goes to both names and whichever
                // one the shader has receives it; normal strength is clamped to 0..1.
                Float(mat, "_BumpScale", Mathf.Clamp(spec.normalStrength, 0.0f, 1.0f));
                Float(mat, "_Metallic", 0.0f);
                Float(mat, "_Glossiness", Mathf.Clamp01(spec.smoothness));
                Float(mat, "_Smoothness", Mathf.Clamp01(spec.smoothness));
                Float(mat, "_GlossMapScale", 1.0f);
                // Without a gloss map file, a 1x1 linear texture holds metallic 0 in red and the
                // clamped smoothness in alpha, the channels the Standard shader's metallic map
                // reads; _GlossMapScale 1 keeps that alpha unscaled. Example: smoothness 1.4 gives
                // alpha 1.
                if (mat.HasProperty("_MetallicGlossMap"))
                {
                    Texture2D gloss = LoadTexture(dir, spec.metallicGloss, true);
                    if (gloss != null)
                    {
                        mat.SetTexture("_MetallicGlossMap", gloss);
                        mat.SetTextureScale("_MetallicGlossMap", Vector2.one);
                        mat.SetTextureOffset("_MetallicGlossMap", Vector2.zero);
                    }
                    else
                    {
                        Texture2D constantGloss = new Texture2D(1, 1, TextureFormat.RGBA32, false, true);
                        constantGloss.SetPixel(0, 0, new Color(0.0f, 0.0f, 0.0f, Mathf.Clamp01(spec.smoothness)));
                        constantGloss.Apply(false, true);
                        mat.SetTexture("_MetallicGlossMap", constantGloss);
                    }
                }
                if (mat.HasProperty("_SpecColor"))
                {
                    mat.SetColor("_SpecColor", new Color(0.03f, 0.03f, 0.03f, 1.0f));
                }
                Materials[meta] = mat;
            }
            foreach (Renderer renderer in renderers)
            {
                renderer.sharedMaterial = mat;
            }
            // Modules need only a positive figure height, while other own-base specs also need a
            // positive base height.
            if (spec.ownBase || ModularPieces.IsModule(spec))
            {
                if (spec.figureHeight <= 0.0f || (!ModularPieces.IsModule(spec) && spec.baseHeight <= 0.0f))
                {
                    throw new InvalidDataException("Own-base dimensions must be positive");
                }
                foreach (Transform child in piece.GetComponentsInChildren<Transform>(true))
                {
                    if (child.name.StartsWith("statue_plinth", StringComparison.Ordinal))
                    {
                        child.gameObject.SetActive(false);
                    }
                }
                if (ModularPieces.IsModule(spec))
                {
                    figure.localPosition = new Vector3(0.0f, figure.localPosition.y, 0.0f);
                }
                // Non-modules are scaled by (figureHeight + baseHeight) / figureHeight; for
                // example, 1.5 and 0.5 give 2.0 / 1.5 ≈ 1.333.
                float middleOfStandardBase = spec.figureHeight + spec.baseHeight;
                if (!ModularPieces.IsModule(spec))
                {
                    figure.localScale *= middleOfStandardBase / spec.figureHeight;
                }
                // Bounds are measured in piece space after scaling, and subtracting min.y puts the
                // lowest point at y = 0; a min.y of -0.2 raises the figure by 0.2. final is then
                // measured again for the placed figure.
                Bounds scaled = LocalBounds(piece.transform, figure);
                figure.localPosition -= new Vector3(0.0f, scaled.min.y, 0.0f);
                Bounds final = LocalBounds(piece.transform, figure);
                // AddCollision removes every BoxCollider first, so the box added next is the only
                // one left. It is a slab 6 cm tall at the figure's base, covering 60% of its width
                // and depth, with no side under 0.05. Example: a 1.0 × 2.0 footprint gives 0.6 ×
                // 1.2.
                if (!string.IsNullOrEmpty(spec.collision))
                {
                    AddCollision(piece, renderers, dir, spec.collision);
                    BoxCollider dense = piece.AddComponent<BoxCollider>();
                    dense.center = new Vector3(final.center.x, final.min.y + 0.03f, final.center.z);
                    dense.size = new Vector3(Mathf.Max(0.05f, final.size.x * 0.6f), 0.06f, Mathf.Max(0.05f, final.size.z * 0.6f));
                }
                else
                {
                    // Without a collision model, each existing box collider is resized to the
                    // placed figure's bounds.
                    foreach (BoxCollider collider in piece.GetComponents<BoxCollider>())
                    {
                        collider.center = final.center;
                        collider.size = final.size;
                    }
                }
            }
            // Runs for every finished piece, own-base or not; AddLods returns early when LODs are
            // off or the spec names none.
            AddLods(figure, renderers, mat, spec, dir, meta);
            return true;
        }

        /// <summary>
        /// Adds a non-convex mesh collider from a separate model on a new child that copies the
        /// single visual renderer's parent and local transform, so collision lines up with the
        /// visible mesh.
        /// </summary>
        private static void AddCollision(GameObject piece, Renderer[] renderers, string dir, string model)
        {
            if (renderers.Length != 1)
            {
                throw new InvalidDataException("Workshop collision requires one primary mesh renderer");
            }
            if (Path.GetFileName(model) != model)
            {
                throw new InvalidDataException("Collision must be a model filename");
            }
            Mesh mesh = LoadModel(model);
            if (mesh == null)
            {
                throw new InvalidDataException("Could not load statue collision " + model);
            }
            GameObject child = new GameObject("workshop_collision");
            child.layer = piece.layer;
            Transform visual = renderers[0].transform;
            child.transform.SetParent(visual.parent, false);
            child.transform.localPosition = visual.localPosition;
            child.transform.localRotation = visual.localRotation;
            child.transform.localScale = visual.localScale;
            MeshCollider collider = child.AddComponent<MeshCollider>();
            collider.convex = false;
            collider.sharedMesh = mesh;
            // DestroyImmediate removes the boxes at once, before Apply adds its own slab box.
            foreach (BoxCollider box in piece.GetComponents<BoxCollider>())
            {
                UnityEngine.Object.DestroyImmediate(box);
            }
            Workshop.Instance.LogInfo("Installed fitted static collision: " + (mesh.triangles.Length / 3) + " triangles.");
        }

        /// <summary>
        /// Looks up a static Load(string) on the statue loader type by name at runtime. Throws
        /// MissingMethodException when the type or method is absent, and returns null when the call
        /// yields anything other than a Mesh.
        /// </summary>
        private static Mesh LoadModel(string model)
        {
            Type type = AccessTools.TypeByName("DraravoStatues.ObjModel");
            MethodInfo method = type == null ? null : AccessTools.Method(type, "Load", new Type[] { typeof(string) });
            if (method == null)
            {
                throw new MissingMethodException("Statue model loader unavailable");
            }
            return method.Invoke(null, new object[] { model }) as Mesh;
        }

        private static void AddLods(Transform figure, Renderer[] renderers, Material mat, AssetSpec spec, string dir, string file)
        {
            if (string.IsNullOrEmpty(spec.lod1) || !Workshop.UseLods.Value)
            {
                return;
            }
            if (renderers.Length != 1)
            {
                throw new InvalidDataException("Workshop LODs require one primary mesh renderer");
            }
            string[] models = new string[] { spec.lod1, spec.lod2 };
            string[] normalMaps = new string[] { spec.lod1Normal, spec.lod2Normal };
            string[] albedos = new string[] { spec.lod1Albedo, spec.lod2Albedo };
            // The thresholds are forced to decrease, each at most 90% of the one before. For
            // example, Lod1At, Lod2At and CullAt all at 0.5 become 0.5, 0.45 and 0.405.
            float lod1 = Workshop.Lod1At.Value;
            float lod2 = Math.Min(Workshop.Lod2At.Value, lod1 * 0.9f);
            float cull = Math.Min(Workshop.CullAt.Value, lod2 * 0.9f);
            List<LOD> lods = new List<LOD>();
            // LOD 0 is the existing full-detail renderer.
            lods.Add(new LOD(lod1, renderers));
            float[] thresholds = new float[] { lod2, cull };
            for (int i = 0; i < models.Length; i++)
            {
                if (string.IsNullOrEmpty(models[i]))
                {
                    continue;
                }
                if (Path.GetFileName(models[i]) != models[i])
                {
                    throw new InvalidDataException("LOD must be a model filename");
                }
                Mesh mesh = LoadModel(models[i]);
                if (mesh == null)
                {
                    throw new InvalidDataException("Could not load statue LOD " + models[i]);
                }
                GameObject node = new GameObject("workshop_lod" + (i + 1));
                node.layer = renderers[0].gameObject.layer;
                node.transform.SetParent(renderers[0].transform.parent, false);
                node.transform.localPosition = renderers[0].transform.localPosition;
                node.transform.localRotation = renderers[0].transform.localRotation;
                node.transform.localScale = renderers[0].transform.localScale;
                node.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer renderer = node.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = LodMaterial(mat, spec, dir, file, i + 1, normalMaps[i], albedos[i]);
                renderer.shadowCastingMode = renderers[0].shadowCastingMode;
                // An added level ends at the next threshold when a following model exists,
                // otherwise at cull. With lod1 and lod2 set, levels end at lod1, lod2 and cull;
                // with lod1 alone, at lod1 and cull.
                lods.Add(new LOD(i + 1 < models.Length && !string.IsNullOrEmpty(models[i + 1]) ? thresholds[i] : cull, new Renderer[] { renderer }));
            }
            // If no extra level was added, no LODGroup is created.
            if (lods.Count == 1)
            {
                return;
            }
            LODGroup group = figure.gameObject.AddComponent<LODGroup>();
            group.SetLODs(lods.ToArray());
            // The reference point and size come from all meshes under the figure, measured in its
            // own space; size is the largest axis.
            Bounds localBounds = LocalBounds(figure, figure);
            group.localReferencePoint = localBounds.center;
            group.size = Math.Max(localBounds.size.x, Math.Max(localBounds.size.y, localBounds.size.z));
            // For modules whose assembly is taller than the figure, size grows in proportion. For
            // example, a measured height of 1.0 with figureHeight 1 and assemblyHeight 3 gives at
            // least 3.0.
            if (ModularPieces.IsModule(spec) && spec.figureHeight > 0.0f && spec.assemblyHeight > spec.figureHeight)
            {
                float deployedHeight = LocalBounds(figure, figure).size.y;
                if (deployedHeight > 0.0f)
                {
                    group.size = Math.Max(group.size, deployedHeight * spec.assemblyHeight / spec.figureHeight);
                }
            }
        }

        /// <summary>
        /// Without override textures the LOD shares the full material; otherwise it gets a copy
        /// cached under "&lt;metadata path&gt;#lod&lt;level&gt;". An albedo override also swaps in
        /// a constant-smoothness gloss map. An albedo without a normal map clears normal mapping
        /// and sets bump scale to 0.
        /// </summary>
        private static Material LodMaterial(Material full, AssetSpec spec, string dir, string file, int level, string normal, string albedo)
        {
            if (string.IsNullOrEmpty(normal) && string.IsNullOrEmpty(albedo))
            {
                return full;
            }
            string key = file + "#lod" + level;
            Material mat;
            if (Materials.TryGetValue(key, out mat))
            {
                return mat;
            }
            mat = new Material(full);
            mat.name = "Workshop carved stone LOD" + level;
            bool albedoProvided = !string.IsNullOrEmpty(albedo);
            if (albedoProvided)
            {
                Texture2D albedoMap = LoadTexture(dir, albedo, false);
                if (mat.HasProperty("_MainTex"))
                {
                    mat.SetTexture("_MainTex", albedoMap);
                }
                if (mat.HasProperty("_MetallicGlossMap"))
                {
                    Texture2D gloss = new Texture2D(1, 1, TextureFormat.RGBA32, false, true);
                    gloss.SetPixel(0, 0, new Color(0.0f, 0.0f, 0.0f, Mathf.Clamp01(spec.smoothness)));
                    gloss.Apply(false, true);
                    mat.SetTexture("_MetallicGlossMap", gloss);
                }
            }
            if (!string.IsNullOrEmpty(normal))
            {
                if (mat.HasProperty("_BumpMap"))
                {
                    mat.SetTexture("_BumpMap", LoadTexture(dir, normal, true));
                    mat.EnableKeyword("_NORMALMAP");
                }
            }
            else if (albedoProvided)
            {
                if (mat.HasProperty("_BumpMap"))
                {
                    mat.SetTexture("_BumpMap", null);
                }
                mat.DisableKeyword("_NORMALMAP");
                Float(mat, "_BumpScale", 0.0f);
            }
            Materials[key] = mat;
            return mat;
        }

        /// <summary>
        /// Transforms all 8 corners of each mesh's bounds into root's space and encloses them,
        /// including meshes on inactive children. Bits 0, 1 and 2 of i pick max for x, y and z; for
        /// example, i = 5 gives (max.x, min.y, max.z). The first corner seeds a zero-size box so
        /// the origin is not included.
        /// </summary>
        private static Bounds LocalBounds(Transform root, Transform figure)
        {
            bool first = true;
            Bounds bounds = new Bounds();
            foreach (MeshFilter filter in figure.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null)
                {
                    continue;
                }
                Bounds meshBounds = filter.sharedMesh.bounds;
                Matrix4x4 matrix = root.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 point = matrix.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? meshBounds.min.x : meshBounds.max.x, (i & 2) == 0 ? meshBounds.min.y : meshBounds.max.y, (i & 4) == 0 ? meshBounds.min.z : meshBounds.max.z));
                    if (first)
                    {
                        bounds = new Bounds(point, Vector3.zero);
                        first = false;
                    }
                    else
                    {
                        bounds.Encapsulate(point);
                    }
                }
            }
            if (first)
            {
                throw new InvalidDataException("Figure has no mesh bounds");
            }
            return bounds;
        }

        /// <summary>
        /// Sets the value only when the shader has the property, so the same calls work across
        /// shaders.
        /// </summary>
        private static void Float(Material mat, string name, float value)
        {
            if (mat.HasProperty(name))
            {
                mat.SetFloat(name, value);
            }
        }

        /// <summary>
        /// Returns null for an empty name and throws if the file is missing. Cached entries that
        /// Unity has since destroyed compare equal to null and are reloaded. Textures are mipmapped
        /// RGBA32, with linear choosing the color space.
        /// </summary>
        private static Texture2D LoadTexture(string dir, string name, bool linear)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            // Appending the separator stops a sibling folder such as "models2" from passing the
            // check for "models".
            string root = Path.GetFullPath(dir) + Path.DirectorySeparatorChar;
            string path = Path.GetFullPath(Path.Combine(dir, name));
            if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Asset texture escapes model folder");
            }
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("Statue texture missing", path);
            }
            string key = path + (linear ? "|lin" : "|srgb");
            Texture2D texture;
            if (Textures.TryGetValue(key, out texture) && texture != null)
            {
                return texture;
            }
            texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear);
            texture.name = Path.GetFileName(path);
            // markNonReadable true drops the CPU-side pixel copy after upload.
            if (!texture.LoadImage(File.ReadAllBytes(path), true))
            {
                throw new InvalidDataException("Invalid statue texture " + name);
            }
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.filterMode = FilterMode.Trilinear;
            texture.anisoLevel = 4;
            Textures[key] = texture;
            return texture;
        }
    }

    /// <summary>
    /// A Harmony prefix where __0 and __1 are the patched method's first two arguments. Returning
    /// true runs the original for non-workshop data; returning false skips it and returns __result.
    /// </summary>
    internal static class WorkshopObjImport
    {
        private static bool Prefix(string[] __0, string __1, ref Mesh __result)
        {
            if (!ObjData.IsWorkshop(__0))
            {
                return true;
            }
            ObjData data = ObjData.Parse(__0);
            List<Vector3> positions = new List<Vector3>(data.Positions.Count);
            List<Vector3> normals = new List<Vector3>(data.Normals.Count);
            List<Vector2> uvs = new List<Vector2>(data.UVs.Count);
            foreach (float[] p in data.Positions)
            {
                positions.Add(new Vector3(p[0], p[1], p[2]));
            }
            foreach (float[] n in data.Normals)
            {
                normals.Add(new Vector3(n[0], n[1], n[2]));
            }
            foreach (float[] u in data.UVs)
            {
                uvs.Add(new Vector2(u[0], u[1]));
            }
            Mesh mesh = new Mesh();
            mesh.name = __1 + "_WorkshopUV";
            // Meshes above 65535 vertices switch to 32-bit indices; for example, 70000 vertices
            // use UInt32.
            mesh.indexFormat = positions.Count > 65535 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
            mesh.SetVertices(positions);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(data.Indices, 0);
            mesh.RecalculateBounds();
            // Tangents are derived from the normals and UVs set above, and normal-mapped materials
            // need them.
            mesh.RecalculateTangents();
            __result = mesh;
            Workshop.Instance.LogInfo("Imported " + __1 + " with authored UVs: " + positions.Count + " vertices, " + (data.Indices.Count / 3) + " triangles.");
            return false;
        }
    }
}
