// Stand-in for the game's world objects that the plug-in uses: ships (Ship), effect areas such as a
// campfire's heat (EffectArea) and the music manager (MusicMan). Methods that the plug-in patches are
// NoInlining, so the patches hold when this code calls them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Ship : MonoBehaviour, IDoodadController
{
    public static readonly List<Ship> Instances = new List<Ship>();

    /// <summary>The players standing on board, as the ship's trigger area finds them.</summary>
    public List<Player> m_players = new List<Player>();

    private void Awake() => Instances.Add(this);

    private void OnDestroy()
    {
        OnDestroyed();
        Instances.Remove(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroyed() => m_players.Clear();

    public bool IsPlayerInBoat(Player player) => m_players.Contains(player);

    /// <summary>The ship the local player stands on.</summary>
    public static Ship GetLocalShip() =>
        Player.m_localPlayer == null ? null : Instances.Find(s => s.IsPlayerInBoat(Player.m_localPlayer));
}

public class EffectArea : MonoBehaviour
{
    public enum Type { None = 0, Heat = 1, Fire = 2 }

    private static readonly List<EffectArea> s_allAreas = new List<EffectArea>();

    public Type m_type = Type.Fire;
    public float m_radius = 3f;

    private void Awake() => s_allAreas.Add(this);

    private void OnDestroy() => s_allAreas.Remove(this);

    /// <summary>The first area of the type whose radius, widened by the given one, holds the point.</summary>
    public static EffectArea IsPointInsideArea(Vector3 point, Type type, float radius = 0f) =>
        s_allAreas.Find(a => (a.m_type & type) != 0 && Vector3.Distance(a.transform.position, point) <= a.m_radius + radius);
}

public class MusicMan : MonoBehaviour
{
    public static MusicMan instance;

    private AudioSource m_musicSource;
    /// <summary>The volume the game sets its music to.</summary>
    public float m_musicVolume = 1f;

    private void Awake()
    {
        instance = this;
        m_musicSource = gameObject.AddComponent<AudioSource>();
        m_musicSource.loop = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() => m_musicSource.volume = m_musicVolume;
}
