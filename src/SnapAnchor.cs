using System;

namespace CalroLor
{
    /// <summary>One named connection point: its position in metres.</summary>
    [Serializable]
    public sealed class SnapAnchor
    {
        public string name;
        public float x;
        public float y;
        public float z;

        public SnapAnchor()
        {
        }
    }
}
