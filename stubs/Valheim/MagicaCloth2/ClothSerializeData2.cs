// Stand-in for MagicaCloth2's ClothSerializeData2: the cloth's built data: pre-build switch, vertex attributes, setup data.
using System.Collections.Generic;
using UnityEngine;

namespace MagicaCloth2
{
    [System.Serializable]
    public class ClothSerializeData2
    {
        public PreBuildSerializeData preBuildData = new PreBuildSerializeData();
        public List<VertexAttribute[]> vertexAttributeList = new List<VertexAttribute[]>();
        public ClothInitSerializeData initData = new ClothInitSerializeData();
    }

    [System.Serializable]
    public class PreBuildSerializeData
    {
        public bool enabled;
    }

    [System.Serializable]
    public class ClothInitSerializeData
    {
        public List<RenderSetupSerializeData> clothSetupDataList = new List<RenderSetupSerializeData>();
    }

    [System.Serializable]
    public class RenderSetupSerializeData
    {
        public Mesh originalMesh;
    }
}
