// Stand-in for the game's own classes: plain, with only the members and the behaviour that the
// plug-in and the other mods' stand-ins rely on. Every method that one of them patches is NoInlining.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// The empty Awake sets nothing up, whereas the game's Container.Awake creates the container's
/// inventory.
/// </summary>
public class ZDO
{
    private readonly int _prefab;
    private readonly Dictionary<int, long> _longs = new Dictionary<int, long>();

    public ZDO(int prefab) { _prefab = prefab; }
    public int GetPrefab() => _prefab;
    public long GetLong(int hash, long defaultValue = 0L) => _longs.TryGetValue(hash, out long value) ? value : defaultValue;
    public void Set(int hash, long value) => _longs[hash] = value;
}

public static class ZDOVars
{
    public static readonly int s_creator = "creator".GetHashCode();
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    // The object's ZDO names its prefab: the object's name without "(Clone)".
    private void Awake() => m_zdo = new ZDO(gameObject.name.Replace("(Clone)", "").GetHashCode());
    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => instance = this;

    public GameObject GetPrefab(int hash) => m_prefabs.FirstOrDefault(p => p.name.GetHashCode() == hash);
}

public class Piece : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid) => GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_creator, uid);
}

public class Container : MonoBehaviour
{
    public GameObject m_wagon;
    public bool m_autoDestroyEmpty;
    public ZNetView m_rootObjectOverride;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }
}

public class Ship : MonoBehaviour { }
public class TombStone : MonoBehaviour { }
public class Incinerator : MonoBehaviour { }

public class EffectList
{
    public class EffectData
    {
        public GameObject m_prefab;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];
}

public class BaseAI : MonoBehaviour
{
    public float m_idleSoundInterval = 5f;
    public EffectList m_alertedEffects = new EffectList();
    public EffectList m_idleSound = new EffectList();
}

public class Character : MonoBehaviour
{
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_deathEffects = new EffectList();
}

public class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];
    public float m_minPitch = 1f, m_maxPitch = 1f, m_minVol = 1f, m_maxVol = 1f;

    // Picks one clip, a volume and a pitch inside their ranges, and prints what it plays.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Play()
    {
        // This stub only writes the chosen clip, volume and pitch to the console; the game's ZSFX
        // plays the clip through an AudioSource.
        float volume = UnityEngine.Random.Range(m_minVol, m_maxVol);
        if (m_audioClips.Length == 0 || volume <= 0f)
        {
            Console.WriteLine(gameObject.name + ": silent");
            return;
        }
        var clip = m_audioClips[UnityEngine.Random.Range(0, m_audioClips.Length)];
        Console.WriteLine(gameObject.name + " plays " + clip.name + " (volume " + volume.ToString("0.00") +
                          ", pitch " + UnityEngine.Random.Range(m_minPitch, m_maxPitch).ToString("0.00") + ")");
    }
}

public class Inventory
{
    public readonly List<(string name, int stack)> m_inventory = new List<(string, int)>();

    public void AddItem(string name, int stack) => m_inventory.Add((name, stack));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int CountItems(string name) => m_inventory.Where(i => i.name == name).Sum(i => i.stack);
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    private readonly Inventory m_inventory = new Inventory();
    private long m_playerID;

    private void Awake()
    {
        m_localPlayer = this;
        m_playerID = UnityEngine.Random.Range(1, int.MaxValue);
    }

    public long GetPlayerID() => m_playerID;
    public Inventory GetInventory() => m_inventory;
}
