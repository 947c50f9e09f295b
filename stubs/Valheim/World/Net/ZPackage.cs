// Stand-in for the game's ZPackage: a binary buffer written and read in order (little-endian).
using System.IO;
using System.Text;
using UnityEngine;

public class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0L;
    }

    /// <summary>Everything written so far.</summary>
    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    // ---- writing ----
    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(ushort data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(byte data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");

    public void Write(byte[] array)
    {
        m_writer.Write(array.Length);
        m_writer.Write(array);
    }

    public void Write(Vector2i v)
    {
        m_writer.Write(v.x);
        m_writer.Write(v.y);
    }

    public void Write(Vector3 v)
    {
        m_writer.Write(v.x);
        m_writer.Write(v.y);
        m_writer.Write(v.z);
    }

    public void Write(Quaternion q)
    {
        m_writer.Write(q.x);
        m_writer.Write(q.y);
        m_writer.Write(q.z);
        m_writer.Write(q.w);
    }

    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
    }

    public void Write(ZPackage pkg) => Write(pkg.GetArray());

    // ---- reading ----
    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public ushort ReadUShort() => m_reader.ReadUInt16();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public byte ReadByte() => m_reader.ReadByte();
    public string ReadString() => m_reader.ReadString();

    public byte[] ReadByteArray()
    {
        int count = m_reader.ReadInt32();
        return m_reader.ReadBytes(count);
    }

    public Vector2i ReadVector2i() => new Vector2i(m_reader.ReadInt32(), m_reader.ReadInt32());

    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());

    public Quaternion ReadQuaternion()
        => new Quaternion(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());

    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());

    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
}
