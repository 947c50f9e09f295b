// Stand-in for Blacksmith's Tools' body hiding: a player wearing a chest piece shows its own copy of the body mesh.
using System.Collections.Generic;
using UnityEngine;

namespace BlacksmithTools
{
    internal static class BodyUnderArmor
    {
        // Our body copy -> the game's mesh it was made from.
        private static readonly Dictionary<Mesh, Mesh> s_originals = new Dictionary<Mesh, Mesh>();

        // After a chest change: our copy while a chest is worn, the game's mesh again once none is.
        internal static void Postfix(VisEquipment __instance, int hash, bool __result)
        {
            SkinnedMeshRenderer body = __instance.m_bodyModel;
            if (!__result || !__instance.m_isPlayer || !body || !body.sharedMesh) return;
            Mesh shown = body.sharedMesh;
            bool ours = s_originals.TryGetValue(shown, out Mesh original);
            if (hash == 0)
            {
                if (ours) body.sharedMesh = original;
                return;
            }
            if (ours) return;
            Mesh copy = Object.Instantiate(shown);
            copy.name = shown.name + "_BlacksmithTools";
            s_originals[copy] = shown;
            body.sharedMesh = copy;
        }
    }
}
