// Stand-in for the game's networking (plain): ZNet (one per peer; the host marks the server), network views
// whose objects all belong to this process, ZDOs holding their values, ZDOIDs, and ZPackage, which really
// writes and reads back its values.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    private static ZNet m_instance;
    /// <summary>Stand-in: set by the host that starts this peer's world as its server.</summary>
    public bool m_isServer;

    public static ZNet instance => m_instance;

    private void Awake() => m_instance = this;
    public bool IsServer() => m_isServer;

    /// <summary>Makes a peer's ZNet the current one while that peer runs; returns the one it replaced.</summary>
    internal static ZNet SetCurrent(ZNet current)
    {
        ZNet previous = m_instance;
        m_instance = current;
        return previous;
    }
}

public class ZNetView : MonoBehaviour
{
    private static uint s_nextID;
    private ZDO m_zdo;

    private void Awake() => m_zdo = new ZDO { m_uid = new ZDOID(1L, ++s_nextID) };
    private void OnDestroy() => m_zdo = null;
    public bool IsValid() => m_zdo != null;
    /// <summary>One process runs the stand-in, so it owns every object it made.</summary>
    public bool IsOwner() => IsValid();
    public ZDO GetZDO() => m_zdo;
}

public class ZDO
{
    private readonly Dictionary<string, long> m_longs = new Dictionary<string, long>();
    private readonly Dictionary<int, bool> m_bools = new Dictionary<int, bool>();
    public ZDOID m_uid;

    public long GetLong(string name, long defaultValue = 0L) => m_longs.TryGetValue(name, out long value) ? value : defaultValue;
    public void Set(string name, long value) => m_longs[name] = value;
    public void Set(int hash, bool value) => m_bools[hash] = value;
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    private readonly long m_userID;

    public ZDOID(long userID, uint id)
    {
        m_userID = userID;
        ID = id;
    }

    public long UserID => m_userID;
    public uint ID { readonly get; private set; }
    public bool IsNone() => m_userID == 0L && ID == 0u;

    public bool Equals(ZDOID other) => m_userID == other.m_userID && ID == other.ID;
    public override bool Equals(object other) => other is ZDOID id && Equals(id);
    public override int GetHashCode() => (m_userID, ID).GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
}

public static class ZDOVars
{
    public static readonly int s_isBlockingHash = Animator.StringToHash("IsBlocking");
}

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
    }

    public void Write(long data) => m_writer.Write(data);

    public void Write(byte[] array)
    {
        m_writer.Write(array.Length);
        m_writer.Write(array);
    }

    public long ReadLong() => m_reader.ReadInt64();
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public byte[] GetArray() => m_stream.ToArray();
    public int Size() => (int)m_stream.Length;
}

/// <summary>Syncs animation parameters in the game; the stand-in has no animation to drive.</summary>
public class ZSyncAnimation : MonoBehaviour
{
    public void SetBool(string name, bool value) { }
    public void SetTrigger(string name) { }
}
