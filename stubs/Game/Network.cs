// Stand-in for the game's networking (ZNet, ZRoutedRpc, ZDO, ZDOID, ZNetView, ZNetScene) with no
// network: a routed RPC reaches the handlers of this process when it is sent to everybody (target 0)
// or to this peer, the sender included. A remote client's message is the same call made with that
// remote player's ids. Each ZNet.Awake, as each world joined, makes a new ZRoutedRpc.instance.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => (UserID, ID).GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
}

/// <summary>A networked object's shared state: its id and named values.</summary>
public class ZDO
{
    private readonly Dictionary<string, object> values = new Dictionary<string, object>();

    public ZDOID m_uid;

    public void Set(string name, bool value) => values[name] = value;
    public void Set(string name, int value) => values[name] = value;
    public bool GetBool(string name, bool defaultValue = false) => values.TryGetValue(name, out var v) && v is bool b ? b : defaultValue;
    public int GetInt(string name, int defaultValue = 0) => values.TryGetValue(name, out var v) && v is int i ? i : defaultValue;
}

public class ZNetView : MonoBehaviour
{
    internal static readonly List<ZNetView> s_views = new List<ZNetView>();
    private static uint s_nextId;

    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = new ZDO { m_uid = new ZDOID(1L, ++s_nextId) };
        s_views.Add(this);
    }

    private void OnDestroy() => s_views.Remove(this);

    public ZDO GetZDO() => m_zdo;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    private void Awake() => instance = this;

    public GameObject FindInstance(ZDOID id) => ZNetView.s_views.Find(v => v.GetZDO().m_uid == id)?.gameObject;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    /// <summary>True on a dedicated server, which has no local player, sound or screen.</summary>
    public bool m_dedicated;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        ZRoutedRpc.instance = new ZRoutedRpc();
    }

    public bool IsDedicated() => m_dedicated;
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private static long s_nextPeer;

    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();
    private readonly long m_id = ++s_nextPeer;

    public void Register<T>(string name, Action<long, T> f) => m_functions.Add(name, f);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions.Add(name, f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions.Add(name, f);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (targetPeerID != 0L && targetPeerID != m_id) return;
        if (!m_functions.TryGetValue(methodName, out var f)) return;
        var args = new object[parameters.Length + 1];
        args[0] = m_id;
        parameters.CopyTo(args, 1);
        try { f.DynamicInvoke(args); }
        catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
    }
}
