// Stand-in for MagicaCloth2's MagicaCloth: a cloth component; builds its proxy mesh on Start and reports the build.
using System;
using UnityEngine;

namespace MagicaCloth2
{
    public class MagicaCloth : MonoBehaviour
    {
        // Public so that a copy of the object gets the same settings.
        public ClothSerializeData serializeData = new ClothSerializeData();
        public ClothSerializeData2 serializeData2 = new ClothSerializeData2();

        /// <summary>Raised once the cloth is built: the cloth and whether the build succeeded.</summary>
        public event Action<MagicaCloth, bool> OnBuildComplete;

        public ClothSerializeData SerializeData => serializeData;

        public ClothProcess Process { get; private set; }

        public ClothSerializeData2 GetSerializeData2() => serializeData2;

        private void Start()
        {
            Process = new ClothProcess();
            bool ok = Process.Build(serializeData, serializeData2);
            OnBuildComplete?.Invoke(this, ok);
        }
    }
}
