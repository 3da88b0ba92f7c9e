// Stand-in for the Unity engine: LayerMask with the project's layer names, Physics2D's layer collision matrix, RaycastHit2D.

namespace UnityEngine
{
    public struct LayerMask
    {
        static readonly string[] names = new string[32];

        static LayerMask()
        {
            names[0] = "Default";
            names[1] = "TransparentFX";
            names[2] = "Ignore Raycast";
            names[4] = "Water";
            names[5] = "UI";
        }

        int mask;

        /// <summary>Host side: names a layer the way the project settings would (the game calls it at start).</summary>
        public static void DefineLayer(int layer, string name) => names[layer] = name;

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? names[layer] ?? "" : "";

        public static int NameToLayer(string layerName)
        {
            for (int i = 0; i < 32; i++)
                if (!string.IsNullOrEmpty(names[i]) && names[i] == layerName) return i;
            return -1;
        }

        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) m |= 1 << layer;
            }
            return m;
        }

        public static implicit operator int(LayerMask m) => m.mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { mask = intVal };
    }

    public static class Physics2D
    {
        // ignored[a] has bit b set when layers a and b do not collide; kept symmetric.
        static readonly int[] ignored = new int[32];

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            if (ignore)
            {
                ignored[layer1] |= 1 << layer2;
                ignored[layer2] |= 1 << layer1;
            }
            else
            {
                ignored[layer1] &= ~(1 << layer2);
                ignored[layer2] &= ~(1 << layer1);
            }
        }

        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => (ignored[layer1] & (1 << layer2)) != 0;
    }

    /// <summary>Only used as an element type of hit buffers.</summary>
    public struct RaycastHit2D
    {
    }
}
