// A plain stand-in for the game's assembly, written for this project (not the game's code): string
// hashes, prefab names, integer grid positions and the binary package the game saves data in.
using System.IO;

public static class StringExtensionMethods
{
    /// <summary>FNV-1a over the string's characters: the same name gives the same key on every run.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str) { hash ^= c; hash *= 16777619; }
            return (int)hash;
        }
    }
}

public static class Utils
{
    /// <summary>"wood_stack(Clone)" gives "wood_stack".</summary>
    public static string GetPrefabName(string name)
    {
        int cut = name.IndexOf('(');
        return (cut >= 0 ? name.Substring(0, cut) : name).Trim();
    }
}

public struct Vector2i
{
    public static readonly Vector2i zero = new Vector2i(0, 0);
    public int x, y;

    public Vector2i(int x, int y) { this.x = x; this.y = y; }

    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public override bool Equals(object obj) => obj is Vector2i other && this == other;
    public override int GetHashCode() => x * 397 ^ y;
    public override string ToString() => "(" + x + ", " + y + ")";
}

/// <summary>Little-endian binary data written and read in order.</summary>
public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(new MemoryStream()) { }
    public ZPackage(byte[] data) : this(new MemoryStream(data)) { }

    private ZPackage(MemoryStream stream)
    {
        m_stream = stream; m_writer = new BinaryWriter(stream); m_reader = new BinaryReader(stream);
    }

    public void Write(int data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data);
    public void Write(Vector2i data) { m_writer.Write(data.x); m_writer.Write(data.y); }
    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public Vector2i ReadVector2i() => new Vector2i(m_reader.ReadInt32(), m_reader.ReadInt32());
    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
}
