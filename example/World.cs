// The host's part: the game world the example plays in, made as the game makes it. Prefabs are
// inactive objects; what the game spawns is a copy of one (Object.Instantiate).
using System.Collections.Generic;
using UnityEngine;

public static class World
{
    public static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
    public static readonly string[] Goblins = { "Goblin", "GoblinArcher", "GoblinBrute", "GoblinShaman", "GoblinKing" };
    public static readonly Player LocalPlayer = new GameObject("Player").AddComponent<Player>();

    static World()
    {
        NewContainer("piece_chest_wood", true);
        NewContainer("Cart", true).m_wagon = Prefabs["Cart"];
        NewContainer("Karve", true).gameObject.AddComponent<Ship>();
        NewContainer("Player_tombstone", false).gameObject.AddComponent<TombStone>();
        NewContainer("incinerator", true).gameObject.AddComponent<Incinerator>();
        NewContainer("CargoCrate", true).m_autoDestroyEmpty = true;
        var goblinEffects = NewEffects("sfx_goblin");
        foreach (string goblin in Goblins) NewCreature(goblin, goblin == "GoblinKing" ? NewEffects("sfx_goblinking") : goblinEffects);
        NewCreature("Greydwarf", NewEffects("sfx_greydwarf"));
    }

    public static Container NewContainer(string name, bool piece)
    {
        var prefab = new GameObject(name, false);
        prefab.AddComponent<ZNetView>();
        if (piece) prefab.AddComponent<Piece>();
        Prefabs[name] = prefab;
        return prefab.AddComponent<Container>();
    }

    // One effect prefab a sound (alert, idle, hit, death), each with a ZSFX of its own clip.
    private static EffectList[] NewEffects(string prefix)
    {
        var lists = new EffectList[4];
        string[] kinds = { "alert", "idle", "hit", "death" };
        for (int i = 0; i < 4; i++)
        {
            var sfx = new GameObject(prefix + "_" + kinds[i], false).AddComponent<ZSFX>();
            sfx.m_audioClips = new[] { new AudioClip { name = prefix + "_" + kinds[i] } };
            sfx.m_minPitch = 0.9f;
            sfx.m_maxPitch = 1.1f;
            sfx.m_minVol = 0.8f;
            lists[i] = new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = sfx.gameObject } } };
        }
        return lists;
    }

    private static void NewCreature(string name, EffectList[] effects)
    {
        var prefab = new GameObject(name, false);
        var ai = prefab.AddComponent<BaseAI>();
        ai.m_idleSoundInterval = 10f;
        ai.m_alertedEffects = effects[0];
        ai.m_idleSound = effects[1];
        var character = prefab.AddComponent<Character>();
        character.m_hitEffects = effects[2];
        character.m_deathEffects = effects[3];
        Prefabs[name] = prefab;
    }

    // A world load: a new ZNetScene over the prefabs awakes.
    public static ZNetScene LoadWorld()
    {
        var go = new GameObject("_NetScene", false);
        var scene = go.AddComponent<ZNetScene>();
        scene.m_prefabs.AddRange(Prefabs.Values);
        go.SetActive(true);
        return scene;
    }

    // A container appears in the world; a name the world has no prefab for is a modded container piece.
    public static Container Spawn(string name)
    {
        if (!Prefabs.ContainsKey(name))
        {
            var prefab = NewContainer(name, true).gameObject;
            ZNetScene.instance?.m_prefabs.Add(prefab);
        }
        return Object.Instantiate(Prefabs[name]).GetComponent<Container>();
    }

    // The player builds a piece: it awakes, then gets its creator.
    public static Container Build(string name)
    {
        var container = Spawn(name);
        container.GetComponent<Piece>()?.SetCreator(Player.m_localPlayer.GetPlayerID());
        return container;
    }

    // The creature makes a sound: an instance of its effect prefab plays.
    public static ZSFX Sound(string creature, string kind)
    {
        var prefab = Prefabs[creature];
        var effects = kind switch
        {
            "alert" => prefab.GetComponent<BaseAI>().m_alertedEffects,
            "idle" => prefab.GetComponent<BaseAI>().m_idleSound,
            "hit" => prefab.GetComponent<Character>().m_hitEffects,
            "death" => prefab.GetComponent<Character>().m_deathEffects,
            _ => throw new KeyNotFoundException("no sound " + kind),
        };
        var instance = Object.Instantiate(effects.m_effectPrefabs[0].m_prefab);
        var sfx = instance.GetComponent<ZSFX>();
        sfx.Play();
        Object.Destroy(instance);
        return sfx;
    }
}
