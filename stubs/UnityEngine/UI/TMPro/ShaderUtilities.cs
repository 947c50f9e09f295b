// Stand-in for TMPro's ShaderUtilities: ids of the TMP shader properties.
using UnityEngine;

namespace TMPro
{
    public static class ShaderUtilities
    {
        public static int ID_FaceDilate = Shader.PropertyToID("_FaceDilate");
    }
}
