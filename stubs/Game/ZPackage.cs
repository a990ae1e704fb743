// Stand-in for the game's ZPackage: a binary buffer written and read in order (little-endian, strings with a length prefix).
using System;
using System.IO;
using UnityEngine;

public class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    /// <summary>A package over a copy of the given bytes, positioned at the start for reading.</summary>
    public ZPackage(byte[] data) : this()
    {
        Load(data);
    }

    public ZPackage(string base64) : this()
    {
        if (!string.IsNullOrEmpty(base64))
            Load(Convert.FromBase64String(base64));
    }

    public void Load(byte[] data)
    {
        Clear();
        if (data != null)
            m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
    }

    public void Clear()
    {
        m_writer.Flush();
        m_stream.SetLength(0);
        m_stream.Position = 0;
    }

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public string GetBase64() => Convert.ToBase64String(GetArray());

    public int Size()
    {
        m_writer.Flush();
        return (int)m_stream.Length;
    }

    public int GetPos() => (int)m_stream.Position;

    public void SetPos(int pos)
    {
        m_writer.Flush();
        m_stream.Position = pos;
    }

    public void Write(byte data) => m_writer.Write(data);
    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(ulong data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? string.Empty);

    public void Write(byte[] array)
    {
        array = array ?? new byte[0];
        m_writer.Write(array.Length);
        m_writer.Write(array);
    }

    public void Write(ZPackage pkg) => Write(pkg != null ? pkg.GetArray() : null);

    public void Write(Vector3 v3)
    {
        m_writer.Write(v3.x);
        m_writer.Write(v3.y);
        m_writer.Write(v3.z);
    }

    public void Write(Vector2i v2)
    {
        m_writer.Write(v2.x);
        m_writer.Write(v2.y);
    }

    public void Write(Quaternion q)
    {
        m_writer.Write(q.x);
        m_writer.Write(q.y);
        m_writer.Write(q.z);
        m_writer.Write(q.w);
    }

    public byte ReadByte() { Flush(); return m_reader.ReadByte(); }
    public int ReadInt() { Flush(); return m_reader.ReadInt32(); }
    public uint ReadUInt() { Flush(); return m_reader.ReadUInt32(); }
    public long ReadLong() { Flush(); return m_reader.ReadInt64(); }
    public ulong ReadULong() { Flush(); return m_reader.ReadUInt64(); }
    public float ReadSingle() { Flush(); return m_reader.ReadSingle(); }
    public double ReadDouble() { Flush(); return m_reader.ReadDouble(); }
    public bool ReadBool() { Flush(); return m_reader.ReadBoolean(); }
    public string ReadString() { Flush(); return m_reader.ReadString(); }

    public byte[] ReadByteArray()
    {
        Flush();
        int length = m_reader.ReadInt32();
        if (length < 0 || length > m_stream.Length - m_stream.Position)
            throw new EndOfStreamException("ZPackage byte array length " + length + " runs past the end of the package.");
        return m_reader.ReadBytes(length);
    }

    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    public Vector3 ReadVector3()
    {
        Flush();
        float x = m_reader.ReadSingle();
        float y = m_reader.ReadSingle();
        float z = m_reader.ReadSingle();
        return new Vector3(x, y, z);
    }

    public Vector2i ReadVector2i()
    {
        Flush();
        int x = m_reader.ReadInt32();
        int y = m_reader.ReadInt32();
        return new Vector2i(x, y);
    }

    public Quaternion ReadQuaternion()
    {
        Flush();
        float x = m_reader.ReadSingle();
        float y = m_reader.ReadSingle();
        float z = m_reader.ReadSingle();
        float w = m_reader.ReadSingle();
        return new Quaternion(x, y, z, w);
    }

    private void Flush() => m_writer.Flush();
}
