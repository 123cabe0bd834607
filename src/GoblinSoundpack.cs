/*
 * Swaps the audio of goblin creatures for clips loaded from a sounds folder beside the plugin.
 * Apply starts one coroutine per WAV or Ogg file, and each finished load goes into a cache keyed
 * by file name. After every ZNetScene.Awake, the prefab scan finds the goblin prefabs, records the
 * original clips, pitch and volume of each ZSFX in their alert, idle, hit and death effects, and
 * scales their idle interval. A prefix on ZSFX.Play matches the playing object to that record and
 * restores the originals. It then either swaps in a weighted random clip, keeps the original, or
 * mutes the sound, based on Chance, a cooldown shared by all goblins, and OriginalSoundChance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;

namespace InventoryHarmonizer
{
    // Replaces the goblins' generic audio (alert, idle, hit, death) with clips from the sounds
    // folder next to the plugin. WAV and Ogg Vorbis.
    // Each sound picks one clip at random from its config list, weighted with *N, so a frequent
    // one can be given a higher weight; set a list empty for the default goblin sound there.
    internal static class GoblinSoundpack
    {
        /// <summary>
        /// If this GUID is loaded, Apply stops before patching anything.
        /// </summary>
        internal const string OldModGuid = "ixsazanite.goblins";
        private const string Section = "Goblin soundpack";

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _pitchVariation;
        private static ConfigEntry<string> _excluded;
        private static ConfigEntry<string> _idleClips, _alertClips, _hitClips, _deathClips;
        private static ConfigEntry<float> _chance, _cooldown, _idleFrequency, _originalChance;

        /// <summary>
        /// Holds a snapshot of one ZSFX prefab's settings. PlayPrefix restores these before every
        /// play because it changes the instance in place (replacing clips, zeroing volume), and
        /// without the restore one play's changes would carry over to the next.
        /// </summary>
        private sealed class Sound
        {
            public ConfigEntry<string> ClipList; // which config list plays this sound; read live
            public AudioClip[] OriginalClips;    // the goblin prefab's original clips, put back when no clip applies
            public float MinPitch, MaxPitch, MinVol, MaxVol;
        }
        /// <summary>
        /// Keyed by bare file name, ignoring case, so a config entry "Laugh.WAV" matches laugh.wav.
        /// Entries appear as coroutines finish, so a clip still loading is simply not in the pool
        /// yet.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> Clips = new Dictionary<string, AudioClip>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by the ZSFX game object name. It is cleared and rebuilt on every scan, and the
        /// first goblin type to register a shared sound decides its entry.
        /// </summary>
        private static readonly Dictionary<string, Sound> Sounds = new Dictionary<string, Sound>();
        /// <summary>
        /// Holds the first idle interval seen per goblin prefab name and is never cleared. Repeated
        /// world loads therefore divide the original value: with an original of 20 s and a
        /// frequency of 2, every load gives 10 s instead of 10, then 5, then 2.5.
        /// </summary>
        private static readonly Dictionary<string, float> IdleIntervals = new Dictionary<string, float>(StringComparer.Ordinal);
        /// <summary>
        /// Time.time before which no replacement clip may play. It is a single value for all
        /// goblins, so CooldownSeconds is global.
        /// </summary>
        private static float _nextAllowed;

        /// <summary>
        /// Every config entry is bound before the Enabled check, so the settings exist even when
        /// the soundpack is off. Enabled, the old-mod check and the folder check are read only
        /// here, so patches are installed only if all three pass at startup.
        /// </summary>
        internal static void Apply(BaseUnityPlugin plugin, ConfigFile config, Harmony harmony)
        {
            _enabled = config.Bind(Section, "Enabled", true, "Goblins have something to say.");
            _idleClips = config.Bind(Section, "IdleClips",
                "fortnite.wav*5, laugh.wav*2, goblin-idle.wav*3",
                "Clips for idle grunts. Comma-separated clip file names from the sounds folder; one is picked at random. " +
                "Add *N to weight a clip, e.g. fortnite.wav*3 is three times as likely. Empty keeps the normal goblin sound. Changes apply live.");
            _alertClips = config.Bind(Section, "AlertClips",
                "fortnite.wav*12, something-of-a-scientist.wav*5, goblin-spotted.wav*3",
                "Clips when a goblin spots you. Comma-separated clip file names from the sounds folder; one is picked at random. " +
                "Add *N to weight a clip, e.g. fortnite.wav*3 is three times as likely. Empty keeps the normal goblin sound. Changes apply live.");
            _hitClips = config.Bind(Section, "HitClips",
                "fortnite.wav*7, goblin-idle.wav*3",
                "Clips when a goblin gets hit. Comma-separated clip file names from the sounds folder; one is picked at random. " +
                "Add *N to weight a clip, e.g. fortnite.wav*3 is three times as likely. Empty keeps the normal goblin sound. Changes apply live.");
            _deathClips = config.Bind(Section, "DeathClips",
                "dying.wav*2, goblin-death.wav, skeleton-death.wav",
                "Clips when a goblin dies. Comma-separated clip file names from the sounds folder; one is picked at random. " +
                "Add *N to weight a clip, e.g. fortnite.wav*3 is three times as likely. Empty keeps the normal goblin sound. Changes apply live.");
            _chance = config.Bind(Section, "Chance", 1f, new ConfigDescription("Chance that a goblin sound plays a clip.", new AcceptableValueRange<float>(0f, 1f)));
            _cooldown = config.Bind(Section, "CooldownSeconds", 0f, new ConfigDescription("Minimum seconds between clips across all goblins.", new AcceptableValueRange<float>(0f, 120f)));
            _originalChance = config.Bind(Section, "OriginalSoundChance", 0f, new ConfigDescription(
                "When a clip can't play (cooldown or Chance), how often the normal goblin sound plays instead; otherwise it stays silent.",
                new AcceptableValueRange<float>(0f, 1f)));
            _pitchVariation = config.Bind(Section, "PitchVariation", true, "Keep the game's random pitch variation on the clips.");
            _idleFrequency = config.Bind(Section, "IdleSoundFrequency", 2f, new ConfigDescription(
                "How often goblins make idle sounds, relative to normal (2 = twice as often). Applies after a world load.",
                new AcceptableValueRange<float>(0.1f, 10f)));
            _excluded = config.Bind(Section, "ExcludedGoblins", "GoblinKing",
                "Comma-separated creature prefab names starting with \"Goblin\" that are left alone (GoblinKing is Yagluth).");

            if (!_enabled.Value) return;
            if (HarmonizerPlugin.Loaded(OldModGuid))
            {
                HarmonizerPlugin.Log.LogWarning("Goblin soundpack: the old IxsazaGoblins mod is installed; remove it. Skipping the soundpack so goblins don't speak twice.");
                return;
            }

            // Resolves to the folder named sounds in the directory holding the plugin assembly.
            string folder = Path.Combine(Path.GetDirectoryName(plugin.Info.Location), "sounds");
            if (!Directory.Exists(folder))
            {
                HarmonizerPlugin.Log.LogInfo("Goblin soundpack: no sounds folder; goblins sound normal.");
                return;
            }
            // Only the top level of the folder is scanned, and any other extension is ignored.
            foreach (string file in Directory.GetFiles(folder))
                if (file.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) || file.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase))
                    plugin.StartCoroutine(LoadClip(file));

            // The prefab scan runs at the end of ZNetScene.Awake, just before ZSFX instances
            // exist, and ZSFX.Start snapshots the clips - so swap at ZSFX.Play instead.
            harmony.Patch(AccessTools.Method(typeof(ZNetScene), "Awake"), postfix: new HarmonyMethod(typeof(GoblinSoundpack), nameof(ScanPostfix)));
            harmony.Patch(AccessTools.Method(typeof(ZSFX), nameof(ZSFX.Play)), prefix: new HarmonyMethod(typeof(GoblinSoundpack), nameof(PlayPrefix)));
            HarmonizerPlugin.Log.LogInfo("Goblin soundpack: active.");
        }

        /// <summary>
        /// UnityWebRequest needs a URI, so the absolute path is turned into a file URI. A failed
        /// request or a zero-length clip is logged and skipped. A loaded clip is renamed to its
        /// file name so it matches the names used in the config lists.
        /// </summary>
        private static IEnumerator LoadClip(string path)
        {
            AudioType type = path.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase) ? AudioType.OGGVORBIS : AudioType.WAV;
            using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, type))
            {
                yield return request.SendWebRequest();
                AudioClip clip = request.result == UnityWebRequest.Result.Success ? DownloadHandlerAudioClip.GetContent(request) : null;
                if (clip == null || clip.length <= 0f)
                {
                    HarmonizerPlugin.Log.LogError("Goblin soundpack: could not load " + path + " (" + request.error + "). Use WAV or Ogg Vorbis.");
                    yield break;
                }
                string fileName = Path.GetFileName(path);
                clip.name = fileName;
                Clips[fileName] = clip;
            }
        }

        /// <summary>
        /// Strips Unity's clone suffix so a spawned instance matches its prefab, for example
        /// "Goblin(Clone)" becomes "Goblin".
        /// </summary>
        private static string PrefabName(GameObject go)
        {
            return go.name.Replace("(Clone)", "").Trim();
        }

        /// <summary>
        /// The name must start with "Goblin" (case-sensitive) and the prefab must have a BaseAI.
        /// Exclusions must match the whole name exactly after trimming, so "GoblinKing" is excluded
        /// while "GoblinKing2" is not.
        /// </summary>
        private static bool IsGoblin(GameObject go)
        {
            string name = PrefabName(go);
            if (!name.StartsWith("Goblin", StringComparison.Ordinal) || go.GetComponent<BaseAI>() == null) return false;
            return _excluded.Value.Split(',').All(excluded => excluded.Trim() != name);
        }

        private static void ScanPostfix(ZNetScene __instance)
        {
            Sounds.Clear();
            int count = 0;
            foreach (var prefab in __instance.m_prefabs)
            {
                if (prefab == null || !IsGoblin(prefab)) continue;
                count++;
                var ai = prefab.GetComponent<BaseAI>();
                // Goblins idle more often (IdleSoundFrequency); the idle interval is a prefab value, so scale it
                // from the captured original rather than compounding on a BaseAI.Awake reset.
                if (!IdleIntervals.TryGetValue(prefab.name, out float original)) IdleIntervals[prefab.name] = original = ai.m_idleSoundInterval;
                // With an original of 30 s and a frequency of 2, the interval becomes 15 s. The
                // 0.1 floor keeps the divisor positive.
                ai.m_idleSoundInterval = original / Mathf.Max(_idleFrequency.Value, 0.1f);
                // The registration order matters for sounds shared between lists: alert is
                // registered before idle, then hit, then death, and the first one to claim a ZSFX
                // name keeps it.
                Register(ai.m_alertedEffects, _alertClips);
                Register(ai.m_idleSound, _idleClips);
                var character = prefab.GetComponent<Character>();
                if (character != null)
                {
                    Register(character.m_hitEffects, _hitClips);
                    Register(character.m_deathEffects, _deathClips);
                }
            }
            HarmonizerPlugin.Log.LogInfo("Goblin soundpack: " + count + " goblin types, " + Sounds.Count + " sounds replaced, " + Clips.Count + " clips loaded.");
        }

        /// <summary>
        /// Searches inactive children too, so ZSFX components on disabled objects inside an effect
        /// prefab are still recorded.
        /// </summary>
        private static void Register(EffectList effects, ConfigEntry<string> clipList)
        {
            if (effects == null || effects.m_effectPrefabs == null) return;
            foreach (var effect in effects.m_effectPrefabs)
            {
                if (effect.m_prefab == null) continue;
                foreach (ZSFX sfx in effect.m_prefab.GetComponentsInChildren<ZSFX>(true))
                {
                    string key = sfx.gameObject.name;
                    if (Sounds.ContainsKey(key)) continue; // shared between goblin types
                    Sounds[key] = new Sound { ClipList = clipList, OriginalClips = sfx.m_audioClips, MinPitch = sfx.m_minPitch, MaxPitch = sfx.m_maxPitch, MinVol = sfx.m_minVol, MaxVol = sfx.m_maxVol };
                }
            }
        }

        /// <summary>
        /// The order is: restore the recorded originals, pick a clip, then roll. For example, with
        /// Chance 0.5 and a 5 s cooldown, a clip at t=10 blocks replacement until t=15. A play at
        /// t=12 goes to the else branch, where it is muted unless the OriginalSoundChance roll
        /// keeps the original.
        /// </summary>
        private static void PlayPrefix(ZSFX __instance)
        {
            if (!_enabled.Value || !Sounds.TryGetValue(PrefabName(__instance.gameObject), out Sound s)) return;
            __instance.m_audioClips = s.OriginalClips;
            __instance.m_minPitch = s.MinPitch;
            __instance.m_maxPitch = s.MaxPitch;
            __instance.m_minVol = s.MinVol;
            __instance.m_maxVol = s.MaxVol;
            // Picking happens before the cooldown and chance rolls, so an empty or unresolvable
            // list leaves the restored original unchanged and never mutes it.
            AudioClip picked = PickClip(s.ClipList.Value);
            if (picked == null) return; // no clips for this sound: the default one plays
            if (Time.time >= _nextAllowed && UnityEngine.Random.value < _chance.Value)
            {
                // The cooldown restarts only when a replacement clip is actually swapped in.
                _nextAllowed = Time.time + _cooldown.Value;
                __instance.m_audioClips = new[] { picked };
                if (!_pitchVariation.Value)
                {
                    __instance.m_minPitch = 1f;
                    __instance.m_maxPitch = 1f;
                }
            }
            else if (UnityEngine.Random.value >= _originalChance.Value)
            {
                // No clip plays this time: silence the goblin sound unless the original-sound roll passes.
                __instance.m_minVol = 0f;
                __instance.m_maxVol = 0f;
            }
        }

        /// <summary>
        /// Builds a pool where each known clip appears weight times, with the weight clamped to
        /// 0..100. A missing or non-numeric weight counts as 1, a weight of zero or less drops the
        /// clip, and unknown names are skipped. For example, "a.wav*3, b.wav" gives the pool [a, a,
        /// a, b], so a is chosen 3 times in 4.
        /// </summary>
        private static AudioClip PickClip(string list)
        {
            if (string.IsNullOrEmpty(list)) return null;
            var pool = new List<AudioClip>();
            foreach (string entry in list.Split(','))
            {
                string[] parts = entry.Split('*');
                if (parts.Length < 2 || !int.TryParse(parts[1].Trim(), out int weight)) weight = 1;
                if (Clips.TryGetValue(parts[0].Trim(), out AudioClip clip))
                    for (int i = 0; i < Mathf.Clamp(weight, 0, 100); i++) pool.Add(clip);
            }
            // The integer Random.Range excludes its upper bound, so every index in the pool can be
            // chosen.
            return pool.Count > 0 ? pool[UnityEngine.Random.Range(0, pool.Count)] : null;
        }
    }
}
