// Stand-in for TMPro's TMP_FontAsset: a named font with its material (no glyphs).
using UnityEngine;

namespace TMPro
{
    public class TMP_FontAsset : ScriptableObject
    {
        public Material material;
    }
}
