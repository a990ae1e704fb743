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

    /// <summary>
    /// Only int, long, float, bool, string and Vector2i can be written and read in this stub. The
    /// game's ZPackage also covers further types, such as Vector3, Quaternion and byte arrays.
    /// </summary>
    public void Write(int data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? string.Empty);

    public void Write(Vector2i v2)
    {
        m_writer.Write(v2.x);
        m_writer.Write(v2.y);
    }

    public int ReadInt() { Flush(); return m_reader.ReadInt32(); }
    public long ReadLong() { Flush(); return m_reader.ReadInt64(); }
    public float ReadSingle() { Flush(); return m_reader.ReadSingle(); }
    public bool ReadBool() { Flush(); return m_reader.ReadBoolean(); }
    public string ReadString() { Flush(); return m_reader.ReadString(); }

    public Vector2i ReadVector2i()
    {
        Flush();
        int x = m_reader.ReadInt32();
        int y = m_reader.ReadInt32();
        return new Vector2i(x, y);
    }

    private void Flush() => m_writer.Flush();
}
