// Stand-in for UnityEngine's LayerMask: layer bit masks over a fixed table of the game's layer names.
namespace UnityEngine
{
    public struct LayerMask
    {
        private int m_Mask;

        // Fixed layer table: Unity's built-in layers, then the game's layers that the mod names
        // (12 = item, as src/ notes).
        private static readonly string[] s_names = BuildNames();

        /// <summary>
        /// The layer names are fixed here, whereas in Unity they come from the project's Tags and
        /// Layers settings.
        /// </summary>
        private static string[] BuildNames()
        {
            var n = new string[32];
            n[0] = "Default";
            n[1] = "TransparentFX";
            n[2] = "Ignore Raycast";
            n[4] = "Water";
            n[5] = "UI";
            n[8] = "effect";
            n[9] = "character";
            n[10] = "piece";
            n[11] = "terrain";
            n[12] = "item";
            n[13] = "ghost";
            n[14] = "character_trigger";
            n[15] = "static_solid";
            n[16] = "piece_nonsolid";
            n[17] = "character_ghost";
            n[18] = "hitbox";
            n[19] = "skybox";
            n[20] = "Default_small";
            n[21] = "WaterVolume";
            n[22] = "weapon";
            n[23] = "blocker";
            n[24] = "pathblocker";
            n[25] = "viewblock";
            n[26] = "character_net";
            n[27] = "character_noenv";
            n[28] = "vehicle";
            return n;
        }

        public int value
        {
            get => m_Mask;
            set => m_Mask = value;
        }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static string LayerToName(int layer) =>
            layer >= 0 && layer < 32 ? (s_names[layer] ?? string.Empty) : string.Empty;

        public static int NameToLayer(string layerName)
        {
            if (layerName == null) return -1;
            for (int i = 0; i < 32; i++)
            {
                if (s_names[i] == layerName) return i;
            }
            return -1;
        }

        public static int GetMask(params string[] layerNames)
        {
            // A null array gives 0 in this stub, unlike Unity, which throws ArgumentNullException.
            if (layerNames == null) return 0;
            int mask = 0;
            foreach (string name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer != -1) mask |= 1 << layer;
            }
            return mask;
        }
    }
}
