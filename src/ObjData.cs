/*
 * Parses OBJ text written by the workshop tools into parallel vertex lists and a triangle index
 * list. IsWorkshop recognizes such files by header comments in their first eight lines. Parse
 * reads the v, vn and vt records with X mirrored, then expands each face corner into a welded
 * vertex. Number, Index and Require check the values, and Require turns failed checks into
 * InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace CalroLor
{
    // Polygons are fan-triangulated; each distinct position/UV/normal
    // triplet becomes one vertex, keeping seams and hard edges.
    internal sealed class ObjData
    {
        /// <summary>
        /// Entry i of Positions, UVs and Normals together forms vertex i. The float arrays are the
        /// same references held in Parse's source lists, not copies.
        /// </summary>
        internal readonly List<float[]> Positions = new List<float[]>(), Normals = new List<float[]>(), UVs = new List<float[]>();
        /// <summary>
        /// Three entries per triangle, each indexing the parallel lists.
        /// </summary>
        internal readonly List<int> Indices = new List<int>();

        internal static bool IsWorkshop(string[] lines)
        {
            // Only the first eight lines are searched, so a marker further down is not recognized.
            for (int line = 0; line < Math.Min(lines.Length, 8); line++)
            {
                string comment = lines[line].Trim();
                if (comment.StartsWith("# Odin Workshop v7.", StringComparison.Ordinal)
                    || comment.StartsWith("# Workshop Odin UV-preserving distance LOD", StringComparison.Ordinal)
                    || comment == "# Draravo Workshop OBJ"
                    || comment.StartsWith("# Welded pos+uv+normal", StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        internal static ObjData Parse(string[] lines)
        {
            ObjData data = new ObjData();
            List<float[]> positions = new List<float[]>(), normals = new List<float[]>(), uvs = new List<float[]>();
            Dictionary<string, int> combos = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (string raw in lines)
            {
                // Text after # is dropped, so comment lines and trailing comments vanish. Record
                // types other than v, vn, vt and f, such as g or usemtl, match no branch and are
                // ignored.
                string content = raw.Split('#')[0].Trim();
                if (content.Length == 0) continue;
                string[] part = content.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (part[0] == "v")
                {
                    Require(part.Length >= 4, "Incomplete position");
                    // X is negated for positions and normals but not for UVs, which mirrors the
                    // model across the YZ plane.
                    positions.Add(new[] { -Number(part[1]), Number(part[2]), Number(part[3]) });
                }
                else if (part[0] == "vn")
                {
                    Require(part.Length >= 4, "Incomplete normal");
                    normals.Add(new[] { -Number(part[1]), Number(part[2]), Number(part[3]) });
                }
                else if (part[0] == "vt")
                {
                    Require(part.Length >= 3, "Incomplete texture coordinate");
                    uvs.Add(new[] { Number(part[1]), Number(part[2]) });
                }
                else if (part[0] == "f")
                {
                    Require(part.Length >= 4, "Incomplete face");
                    var corners = new int[part.Length - 1];
                    for (int i = 1; i < part.Length; i++)
                    {
                        string[] reference = part[i].Split('/');
                        // Every corner must be v/vt/vn with all three parts present, so v//vn or a
                        // plain v is rejected.
                        Require(reference.Length == 3 && reference[1].Length > 0 && reference[2].Length > 0,
                            "Workshop faces require position/texture/normal indices");
                        // Indices resolve against the records read so far, so a face can only
                        // reference vertices defined above it.
                        int position = Index(reference[0], positions.Count);
                        int uv = Index(reference[1], uvs.Count);
                        int normal = Index(reference[2], normals.Count);
                        // The key uses resolved zero-based indices, so 1/1/1 and a negative
                        // reference that lands on the same records weld into one vertex.
                        string key = position.ToString(CultureInfo.InvariantCulture) + "/" + uv.ToString(CultureInfo.InvariantCulture) + "/" + normal.ToString(CultureInfo.InvariantCulture);
                        int combo;
                        if (!combos.TryGetValue(key, out combo))
                        {
                            combo = data.Positions.Count;
                            combos.Add(key, combo);
                            data.Positions.Add(positions[position]);
                            data.UVs.Add(uvs[uv]);
                            data.Normals.Add(normals[normal]);
                        }
                        corners[i - 1] = combo;
                    }
                    // Fans out from corner 0 in reversed order, which keeps faces front-facing
                    // after the X mirror: a quad a b c d gives a c b and a d c.
                    for (int i = 1; i < corners.Length - 1; i++)
                    {
                        data.Indices.Add(corners[0]);
                        data.Indices.Add(corners[i + 1]);
                        data.Indices.Add(corners[i]);
                    }
                }
            }
            // A file with vertices but no faces is rejected.
            Require(data.Indices.Count > 0, "Workshop OBJ has no faces");
            return data;
        }

        private static float Number(string value)
        {
            // Invariant culture keeps a comma-decimal locale from changing the result. Unparsable
            // text throws FormatException from float.Parse, not InvalidDataException.
            float result = float.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
            Require(!float.IsNaN(result) && !float.IsInfinity(result), "Nonfinite OBJ value");
            return result;
        }

        private static int Index(string value, int count)
        {
            // OBJ indices are 1-based, and negative ones count back from the end. With count 10, 3
            // resolves to 2 and -1 to 9, while 0 or any result outside 0 to 9 throws.
            int index = int.Parse(value, CultureInfo.InvariantCulture);
            int resolved = index < 0 ? count + index : index - 1;
            Require(index != 0 && resolved >= 0 && resolved < count, "OBJ index outside source range");
            return resolved;
        }

        private static void Require(bool condition, string message)
        {
            if (!condition) throw new InvalidDataException(message);
        }
    }
}
