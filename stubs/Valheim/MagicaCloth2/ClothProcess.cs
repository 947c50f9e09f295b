// Stand-in for MagicaCloth2's ClothProcess: the cloth's build: its state, result and proxy mesh.
using System.Collections.Generic;
using UnityEngine;

namespace MagicaCloth2
{
    public class ClothProcess
    {
        public enum ClothType
        {
            MeshCloth,
            BoneCloth,
            BoneSpring
        }

        /// <summary>The state a finished build is in.</summary>
        public const int State_Running = 6;

        private int m_state;

        public ResultCode Result { get; private set; } = new ResultCode();

        public VirtualMeshContainer ProxyMeshContainer { get; private set; }

        public bool IsState(int state) => m_state == state;

        /// <summary>
        /// Builds the proxy mesh of a mesh cloth from its one source renderer: every vertex gets the
        /// given attribute (fixed where none is given). Fails without a readable source mesh.
        /// </summary>
        internal bool Build(ClothSerializeData data, ClothSerializeData2 data2)
        {
            Renderer source = data.sourceRenderers != null && data.sourceRenderers.Count > 0 ? data.sourceRenderers[0] : null;
            Mesh mesh = source is SkinnedMeshRenderer smr ? smr.sharedMesh
                : source && source.GetComponent<MeshFilter>() ? source.GetComponent<MeshFilter>().sharedMesh : null;
            if (data.clothType != ClothType.MeshCloth || !mesh || !mesh.isReadable)
            {
                Result.SetError("no readable source mesh");
                return false;
            }
            var attributes = new List<VertexAttribute>(mesh.vertexCount);
            VertexAttribute[] given = data2.vertexAttributeList != null && data2.vertexAttributeList.Count > 0 ? data2.vertexAttributeList[0] : null;
            for (int i = 0; i < mesh.vertexCount; i++)
                attributes.Add(given != null && i < given.Length ? given[i] : new VertexAttribute(VertexAttribute.Flag_Fixed));
            ProxyMeshContainer = new VirtualMeshContainer { shareVirtualMesh = new VirtualMesh(attributes) };
            m_state = State_Running;
            Result.SetSuccess();
            return true;
        }
    }

    /// <summary>How a build ended.</summary>
    public class ResultCode
    {
        private bool m_error;
        private bool m_cancel;
        private string m_text = "None";

        public bool IsError() => m_error;

        public bool IsCancel() => m_cancel;

        public string GetResultString() => m_text;

        internal void SetError(string text)
        {
            m_error = true;
            m_text = "Error: " + text;
        }

        internal void SetSuccess()
        {
            m_error = false;
            m_text = "Success";
        }
    }

    public class VirtualMeshContainer
    {
        public VirtualMesh shareVirtualMesh;
    }

    /// <summary>The cloth's own mesh: one attribute per vertex.</summary>
    public class VirtualMesh
    {
        public readonly List<VertexAttribute> attributes;

        public VirtualMesh(List<VertexAttribute> attributes)
        {
            this.attributes = attributes;
        }

        public int VertexCount => attributes.Count;
    }
}
