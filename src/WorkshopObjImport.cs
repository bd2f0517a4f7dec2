using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace CalroLor
{
    // Workshop models are imported with their authored UVs instead of
    // generated planar maps.
    internal static class WorkshopObjImport
    {
        /// <summary>
        /// __0 holds the OBJ lines and __1 the name. Returning true runs the normal import.
        /// Returning false skips it and uses __result.
        /// </summary>
        private static bool Prefix(string[] __0, string __1, ref Mesh __result)
        {
            if (!ObjData.IsWorkshop(__0)) return true;
            ObjData data = ObjData.Parse(__0);
            var vertices = new List<Vector3>(data.Positions.Count); var normals = new List<Vector3>(data.Normals.Count); var uvs = new List<Vector2>(data.UVs.Count);
            foreach (float[] p in data.Positions) vertices.Add(new Vector3(p[0], p[1], p[2]));
            foreach (float[] n in data.Normals) normals.Add(new Vector3(n[0], n[1], n[2]));
            foreach (float[] u in data.UVs) uvs.Add(new Vector2(u[0], u[1]));
            Mesh mesh = new Mesh(); mesh.name = __1 + "_WorkshopUV";
            // 16-bit indices stop at 65535, so larger meshes need 32-bit indices.
            mesh.indexFormat = vertices.Count > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            mesh.SetVertices(vertices); mesh.SetNormals(normals); mesh.SetUVs(0, uvs); mesh.SetTriangles(data.Indices, 0);
            // Tangents are derived from the normals and UVs, so they are computed after both are
            // set.
            mesh.RecalculateBounds(); mesh.RecalculateTangents(); __result = mesh;
            Workshop.Instance.LoggerForImport("Imported " + __1 + " with authored UVs: " + vertices.Count + " vertices, " + data.Indices.Count / 3 + " triangles.");
            return false;
        }
    }
}
