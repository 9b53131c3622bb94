/*
 * Stand-in for the game's own types that the mod uses: characters with their AI, squads,
 * targeting and save data, the character manager, music and localization. Each holds its data
 * plainly and does the plain work of the game's own (a character registers itself with the
 * manager by UID when it wakes; a save load hands each save to its character).
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct UID
{
    public static readonly UID Empty = new UID(null);
    public string Value { get; }
    public UID(string value) { Value = value; }
    public bool IsNull { get { return string.IsNullOrEmpty(Value); } }
}

public interface IUIDHolder
{
    UID HolderUID { get; }
    void SetHolderUID(UID uid);
}

public static class Global
{
    public const int FullEnvironmentMask = 1 << 0;
}

public sealed class LocalizationManager
{
    public static LocalizationManager Instance { get; } = new LocalizationManager();
    public string CurrentLanguage { get; set; } = "English";
}

public class Character : Photon.MonoBehaviour
{
    public enum Factions { NONE, Player, Bandits, Animal, Villagers, Strangers, Monsters }

    private string m_name;
    private string m_nameLocKey;
    private string m_uid;
    public Factions Faction;
    public float Health = 100f;
    public bool InCombat;
    public CharacterUI CharacterUI;
    public DetectabilityEmitter DetectabilityEmitter;
    public CharacterVisuals Visuals;
    public Transform RagdollRoot;
    public bool Initialized;
    public float TimeOfLastSerialize;
    public Vector3 WantedPosition;

    public string Name { get { return m_name; } set { m_name = value; } }
    public UID UID { get { return new UID(m_uid); } }
    public bool Alive { get { return Health > 0f; } }
    public TargetingSystem TargetingSystem { get { return GetComponent<TargetingSystem>(); } }
    public bool IsRegisteredToManager { get { return CharacterManager.Instance && CharacterManager.Instance.GetCharacter(m_uid) == this; } }

    public void SetUID(UID uid) { m_uid = uid.Value; }

    void Awake()
    {
        if (CharacterManager.Instance && !string.IsNullOrEmpty(m_uid)) CharacterManager.Instance.AddCharacter(this);
    }

    public void ChangeFaction(Factions faction, bool resetTarget) { Faction = faction; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendChangeFaction(Factions faction) { ChangeFaction(faction, true); }

    public void LoadCharSave(CharacterSaveData save)
    {
        Health = save.Health;
        transform.position = save.Position;
    }
}

public sealed class CharacterSaveData
{
    public bool NewSave;
    public string VisualData;
    public string UID;
    public float Health, ManaPoint;
    public Vector3 Position, Forward;
    public int Money;
    public float EncounterTime;
    public bool IsAiActive;
}

public sealed class CharacterManager : MonoBehaviour
{
    public static CharacterManager Instance { get; private set; }
    private readonly Dictionary<string, Character> m_characters = new Dictionary<string, Character>();

    void Awake() { Instance = this; }

    public void AddCharacter(Character c) { m_characters[c.UID.Value] = c; }

    public Character GetCharacter(string uid)
    {
        return uid != null && m_characters.TryGetValue(uid, out Character c) && c ? c : null;
    }

    /// <summary>The local player's character: the first live one with a player UI.</summary>
    public Character GetFirstLocalCharacter() { return m_characters.Values.FirstOrDefault(c => c && c.CharacterUI); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadAiCharactersFromSave(CharacterSaveData[] _saves)
    {
        foreach (CharacterSaveData save in _saves)
        {
            Character c = GetCharacter(save.UID);
            if (c) c.LoadCharSave(save);
        }
    }
}

public sealed class CharacterUI : MonoBehaviour
{
    public readonly List<string> Notifications = new List<string>();
    public void ShowInfoNotification(string text) { Notifications.Add(text); }
}

public sealed class CharacterStats : MonoBehaviour { public float BaseMaxHealth = 100f; }
public sealed class CharacterVisuals : MonoBehaviour { public Transform HeadTrans; }
public sealed class DetectabilityEmitter : MonoBehaviour { }

public sealed class TargetingSystem : MonoBehaviour
{
    public Character.Factions[] StartAlliedFactions, TargetableFactions;
    public bool AlliedToSameFaction;
    public Character LockedCharacter;
}

public class CharacterControl : MonoBehaviour { public bool CloseToPlayer; }

/// <summary>The quest event that switches an AI on.</summary>
public sealed class AIActiveOnQuestEvent { public string m_eventUID; }

public sealed class CharacterAI : CharacterControl
{
    private AIState[] m_aiStates;
    private AIRoot m_aiStatesRoot;
    public AIActiveOnQuestEvent m_aiActiveOnQuestEvent;
    public AIRoot AIStatesPrefab;
    public bool InstantiateCharAIDisable;
    public AISquad AISquad;

    public AIRoot AIStatesRoot { get { return m_aiStatesRoot; } }
    /// <summary>The first state switched on under the root.</summary>
    public AIState CurrentAiState { get { return m_aiStatesRoot ? m_aiStatesRoot.GetComponentInChildren<AIState>() : null; } }

    public void SetStates(AIRoot root, AIState[] states)
    {
        m_aiStatesRoot = root;
        m_aiStates = states;
    }
}

public sealed class AIRoot : MonoBehaviour { }
public class AIState : MonoBehaviour { }

public sealed class AISquad : MonoBehaviour, IUIDHolder
{
    public readonly List<AISquadMember> Members = new List<AISquadMember>();
    private string m_uid;
    public int MemberCount { get { return Members.Count; } }
    public void AddCharAI(AISquadMember member) { Members.Add(member); }
    public UID HolderUID { get { return new UID(m_uid); } }
    public void SetHolderUID(UID uid) { m_uid = uid.Value; }
}

public sealed class AISquadMember : MonoBehaviour { public AISquad AISquad; }
public sealed class Merchant : MonoBehaviour { }
public sealed class Trainer : MonoBehaviour { }
public sealed class CharAIDisable : MonoBehaviour { }
public sealed class QuestEventOnDeath : MonoBehaviour { }
public sealed class AIFamiliarRoot : MonoBehaviour { }
public sealed class EditorCharacterAILoadAI : MonoBehaviour { }

/// <summary>An AI graph's variables by name; each holds its value.</summary>
public sealed class Blackboard : MonoBehaviour
{
    public sealed class Variable { public object value { get; set; } }
    public IDictionary variables { get; } = new Dictionary<string, Variable>();
}

public sealed class GlobalAudioManager : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public AudioSource PlayMusic(AudioClip clip)
    {
        AudioSource source = GetComponent<AudioSource>() ?? gameObject.AddComponent<AudioSource>();
        source.clip = clip;
        source.Play();
        return source;
    }
}
