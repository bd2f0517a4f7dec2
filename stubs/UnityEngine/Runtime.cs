// Stand-in for the Unity engine (UnityEngine.dll): colliders and ray casts, the camera, the screen,
// quality settings, key input and the immediate-mode GUI, which prints its boxes to standard output.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Ray casts clip the ray against each active collider's local box in that collider's own
    /// transform space; the other types hold fixed values or values the host sets.
    /// </summary>
    public class Collider : Component
    {
        // The collider's box in its own transform's space.
        internal virtual Bounds LocalBox() { return new Bounds(); }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public Vector3 size = Vector3.one;

        internal override Bounds LocalBox() { return new Bounds(center, size); }
    }

    public class MeshCollider : Collider
    {
        public bool convex;
        public Mesh sharedMesh;

        /// <summary>
        /// A mesh collider is hit on the mesh's bounding box, not on its triangles as in Unity.
        /// </summary>
        internal override Bounds LocalBox() { return sharedMesh == null ? new Bounds() : sharedMesh.bounds; }
    }

    public struct RaycastHit
    {
        public float distance;
        public Vector3 point;
        public Collider collider;
    }

    public static class Physics
    {
        // Every active collider on a layer in the mask whose box the ray enters, in no set order.
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction / direction.magnitude;
            foreach (Collider collider in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                if ((layerMask & (1 << collider.gameObject.layer)) == 0) continue;
                Bounds box = collider.LocalBox();
                if (box.size.x <= 0f && box.size.y <= 0f && box.size.z <= 0f) continue;
                Matrix4x4 toLocal = collider.transform.worldToLocalMatrix;
                Vector3 start = toLocal.MultiplyPoint3x4(origin), step = toLocal.MultiplyPoint3x4(origin + dir) - start;
                float enter = 0f, leave = maxDistance;
                float[] s = { start.x, start.y, start.z }, d = { step.x, step.y, step.z };
                float[] low = { box.min.x, box.min.y, box.min.z }, high = { box.max.x, box.max.y, box.max.z };
                for (int axis = 0; axis < 3 && enter <= leave; axis++)
                {
                    if (Math.Abs(d[axis]) < 1e-9f)
                    {
                        if (s[axis] < low[axis] || s[axis] > high[axis]) enter = float.MaxValue;
                        continue;
                    }
                    float t1 = (low[axis] - s[axis]) / d[axis], t2 = (high[axis] - s[axis]) / d[axis];
                    enter = Math.Max(enter, Math.Min(t1, t2));
                    leave = Math.Min(leave, Math.Max(t1, t2));
                }
                if (enter > leave) continue;
                hits.Add(new RaycastHit { distance = enter, point = origin + dir * enter, collider = collider });
            }
            return hits.ToArray();
        }
    }

    public static class LayerMask
    {
        private static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "", "character", "piece", "terrain" };

        public static string LayerToName(int layer) { return layer >= 0 && layer < Names.Length ? Names[layer] : ""; }
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;

        // The first active camera tagged MainCamera.
        public static Camera main
        {
            get
            {
                foreach (Camera camera in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None))
                    if (camera.enabled && camera.CompareTag("MainCamera")) return camera;
                return null;
            }
        }
    }

    public static class Screen
    {
        /// <summary>
        /// These sizes are fixed, while Unity reports the actual window size.
        /// </summary>
        public static int width { get { return 1920; } }
        public static int height { get { return 1080; } }
    }

    public static class QualitySettings
    {
        public static float lodBias = 1f;
        public static int maximumLODLevel;
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, Insert = 277, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public static class Input
    {
        // The keys pressed down in this frame; the host program sets them.
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) { return Down.Contains(key); }
    }

    public static class GUI
    {
        public static void Box(Rect position, string text) { Console.WriteLine("[HUD] " + text); }
    }
}
