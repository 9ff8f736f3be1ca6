// Stand-in for the game's characters (Character, Player) and their status effects (SEMan,
// StatusEffect): health, taming, death, seats, emotes, doodad controllers, food, eitr and the Resting
// effect near a fire, with none of the game's animation, combat or UI. Methods that the plug-in
// patches are NoInlining, so the patches hold when this code calls them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface IDoodadController
{
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class StatusEffect
{
    public string m_name;
    /// <summary>Seconds the effect has run.</summary>
    public float m_time;
}

public class SEMan
{
    public static readonly int s_statusEffectResting = "Resting".GetHashCode();

    private readonly Dictionary<int, StatusEffect> effects = new Dictionary<int, StatusEffect>();

    public StatusEffect GetStatusEffect(int nameHash) => effects.TryGetValue(nameHash, out var se) ? se : null;

    public StatusEffect AddStatusEffect(int nameHash, string name) =>
        GetStatusEffect(nameHash) ?? (effects[nameHash] = new StatusEffect { m_name = name });

    public void RemoveStatusEffect(int nameHash) => effects.Remove(nameHash);
}

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();

    protected ZNetView m_nview;
    protected readonly SEMan m_seman = new SEMan();
    private float m_health = 100f;
    private float m_maxHealth = 100f;
    private bool m_attached;
    public bool m_tamed;

    public string LastMessage { get; private set; }

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;

    public ZDOID GetZDOID() => m_nview?.GetZDO()?.m_uid ?? ZDOID.None;

    public SEMan GetSEMan() => m_seman;

    public float GetHealth() => m_health;

    public float GetMaxHealth() => m_maxHealth;

    public void SetMaxHealth(float health) => m_maxHealth = health;

    /// <summary>Health at or below zero kills the character.</summary>
    public void SetHealth(float health)
    {
        bool wasDead = IsDead();
        m_health = Mathf.Min(health, m_maxHealth);
        if (!wasDead && IsDead()) OnDeath();
    }

    public void Heal(float hp, bool showText = true)
    {
        if (!IsDead()) SetHealth(m_health + hp);
    }

    public bool IsDead() => m_health <= 0f;

    public bool IsTamed() => m_tamed;

    protected virtual void OnDeath()
    {
    }

    /// <summary>Sits the character on a chair, bed or bench.</summary>
    public void AttachStart() => m_attached = true;

    public void AttachStop() => m_attached = false;

    public bool IsAttached() => m_attached;

    public void Message(MessageHud.MessageType type, string msg)
    {
        LastMessage = msg;
        System.Console.WriteLine($"[{type}] {msg}");
    }
}

public class Player : Character
{
    public static Player m_localPlayer;

    private string m_emote;
    private IDoodadController m_doodadController;
    private float m_foodRegenTimer;
    private float m_eitr;
    /// <summary>Health the eaten food heals on each 10 s tick.</summary>
    public float m_foodRegen;
    public float m_maxEitr;
    /// <summary>Eitr regained a second from eaten food.</summary>
    public float m_eitrRegen;

    public string CurrentEmote => m_emote;

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (m_localPlayer == this) m_localPlayer = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        float dt = Time.deltaTime;
        UpdateStats(dt);
        UpdateFood(dt, false);
        UpdateEnvStatusEffects(dt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateStats(float dt) => m_eitr = Mathf.Min(m_maxEitr, m_eitr + m_eitrRegen * dt);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateFood(float dt, bool forceUpdate)
    {
        m_foodRegenTimer += dt;
        if (m_foodRegenTimer < 10f) return;
        m_foodRegenTimer = 0f;
        if (m_foodRegen > 0f) Heal(m_foodRegen);
    }

    /// <summary>Resting builds up while the player is within a fire's area.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateEnvStatusEffects(float dt)
    {
        if (EffectArea.IsPointInsideArea(transform.position, EffectArea.Type.Fire, 0f) == null)
            m_seman.RemoveStatusEffect(SEMan.s_statusEffectResting);
        else
            m_seman.AddStatusEffect(SEMan.s_statusEffectResting, "Resting").m_time += dt;
    }

    public float GetEitr() => m_eitr;

    public void AddEitr(float v) => m_eitr = Mathf.Min(m_maxEitr, m_eitr + v);

    /// <summary>What the player controller hands on from the input each frame; moving ends an emote.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        if (m_emote != null && (movedir.sqrMagnitude > 0f || attack || block || jump || dodge))
            StopEmote();
    }

    /// <summary>True when the player interacted with the object.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(GameObject go, bool hold, bool alt) => go != null && !IsDead();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartEmote(string emote, bool oneshot = true)
    {
        if (IsDead()) return false;
        m_emote = emote;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void StopEmote() => m_emote = null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDeath() => m_emote = null;

    public void StartDoodadControl(IDoodadController shipControl) => m_doodadController = shipControl;

    public IDoodadController GetDoodadController() => m_doodadController;

    public void StopDoodadControl() => m_doodadController = null;
}
