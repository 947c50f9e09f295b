// Stand-in for UnityEngine's GraphicsBuffer: a read-back copy of a mesh's vertex or index bytes.
using System;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public sealed class GraphicsBuffer : IDisposable
    {
        private byte[] m_data;

        internal GraphicsBuffer(byte[] data, int count, int stride)
        {
            m_data = data;
            this.count = count;
            this.stride = stride;
        }

        public int count { get; }
        public int stride { get; }

        public void GetData(Array data)
        {
            if (m_data == null) throw new ObjectDisposedException(nameof(GraphicsBuffer));
            if (data == null) throw new ArgumentNullException(nameof(data));
            int size = Marshal.SizeOf(data.GetType().GetElementType());
            Buffer.BlockCopy(m_data, 0, data, 0, Math.Min(m_data.Length, data.Length * size));
        }

        public void Dispose() => m_data = null;
    }
}
