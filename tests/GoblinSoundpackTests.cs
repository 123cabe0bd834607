/*
 * Tests the Goblin soundpack: which clip a goblin sound plays, and the config values that steer
 * it. StartWith fills a sounds folder beside the plug-in's location with copies of one wav file
 * under different names, then starts the plug-in and loads the world. Set then changes a config
 * value directly, and EditConfig changes it through the saved file. Played reads the outcome from
 * the ZSFX that World.Sound returns. The last test covers three cases in which nothing may be
 * patched: the old goblins mod, no sounds folder, and the soundpack disabled.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class GoblinSoundpackTests : HostTest
{
    /// <summary>
    /// Set by StartWith; Set binds its config values through it.
    /// </summary>
    private InventoryHarmonizer.HarmonizerPlugin _plugin;

    // The plug-in at a location of the test's own, its sounds folder holding these clip files.
    private void StartWith(params string[] clips)
    {
        string sounds = Directory.CreateDirectory(Path.Combine(Dir, "plugin", "sounds")).FullName;
        foreach (string clip in clips)
            File.Copy(Path.Combine(AppContext.BaseDirectory, "sounds", "laugh.wav"), Path.Combine(sounds, clip), true);
        _plugin = Start(Path.Combine(Dir, "plugin", "InventoryHarmonizer.dll"));
        World.LoadWorld();
    }

    /// <summary>
    /// Bind takes the value as its default and then assigns it, so this works whether or not the
    /// key was bound before.
    /// </summary>
    private void Set<T>(string key, T value) => _plugin.Config.Bind("Goblin soundpack", key, value, "").Value = value;

    /// <summary>
    /// A sound with m_maxVol of zero counts as silent. Otherwise Single fails the test unless the
    /// plug-in left exactly one clip.
    /// </summary>
    private static string Played(ZSFX sfx) => sfx.m_maxVol > 0f ? sfx.m_audioClips.Single().name : "silent";

    [Fact]
    public void AGoblinsAlertPlaysAClipOfAlertClipsAndOthersKeepTheirOwn()
    {
        StartWith("goblin-spotted.wav");
        // GoblinBrute's alert draws from the alert clips, including the one from the sounds
        // folder. GoblinKing and Greydwarf keep their own clip.
        Assert.Contains(Played(World.Sound("GoblinBrute", "alert")), new[] { "fortnite.wav", "something-of-a-scientist.wav", "goblin-spotted.wav" });
        Assert.Equal("sfx_goblinking_alert", Played(World.Sound("GoblinKing", "alert")));
        Assert.Equal("sfx_greydwarf_alert", Played(World.Sound("Greydwarf", "alert")));
    }

    [Fact]
    public void TheRulesOfAPlay()
    {
        StartWith("rule-once.wav", "rule-never.wav");
        // The clips use "name*weight". rule-never has weight 0 and rule-missing has no file, so
        // rule-once is the only possible pick, which the ten plays confirm.
        Set("AlertClips", "rule-never.wav*0, rule-missing.wav*50, rule-once.wav");
        Set("HitClips", "");
        Set("PitchVariation", false);
        for (int i = 0; i < 10; i++)
        {
            var sfx = World.Sound("Goblin", "alert");
            Assert.Equal("rule-once.wav", Played(sfx));
            // With PitchVariation off, the pitch range collapses to exactly 1.
            Assert.True(sfx.m_minPitch == 1f && sfx.m_maxPitch == 1f);
        }
        // An empty HitClips list leaves the hit sound untouched.
        Assert.Equal("sfx_goblin_hit", Played(World.Sound("Goblin", "hit")));

        Set("Chance", 0f);
        // At Chance 0 the alert is silent unless OriginalSoundChance lets the original clip play.
        Assert.Equal("silent", Played(World.Sound("Goblin", "alert")));
        Set("OriginalSoundChance", 1f);
        Assert.Equal("sfx_goblin_alert", Played(World.Sound("Goblin", "alert")));

        Set("Chance", 1f);
        Set("OriginalSoundChance", 0f);
        Set("CooldownSeconds", 10f);
        Assert.Equal("rule-once.wav", Played(World.Sound("Goblin", "alert")));
        // GoblinArcher falls inside the 10-second cooldown that Goblin's alert started, so the
        // cooldown is shared across prefabs.
        Assert.Equal("silent", Played(World.Sound("GoblinArcher", "alert")));
        Engine.RunFrame(10f);
        Assert.Equal("rule-once.wav", Played(World.Sound("GoblinArcher", "alert")));
    }

    [Fact]
    public void AClipListEditedInTheConfigPlaysAfterTheReload()
    {
        StartWith("edit-new.wav");
        EditConfig("AlertClips", "edit-new.wav");
        Assert.Equal("edit-new.wav", Played(World.Sound("Goblin", "alert")));
    }

    [Fact]
    public void IdleSoundFrequencyDividesTheFirstIntervalOnce()
    {
        // A sounds folder with no clips still activates the soundpack.
        StartWith();
        Set("IdleSoundFrequency", 4f);
        World.LoadWorld();
        // The world is loaded twice to check that the second load does not divide the interval
        // again.
        World.LoadWorld();
        Assert.Equal(2.5f, World.Prefabs["GoblinShaman"].GetComponent<BaseAI>().m_idleSoundInterval);
        Assert.Equal(10f, World.Prefabs["GoblinKing"].GetComponent<BaseAI>().m_idleSoundInterval);
    }

    [Fact]
    public void AnEmptyOrBrokenClipFileIsLoggedAndPassedOver()
    {
        string sounds = Directory.CreateDirectory(Path.Combine(Dir, "plugin", "sounds")).FullName;
        File.WriteAllBytes(Path.Combine(sounds, "load-empty.wav"), new byte[0]);
        File.WriteAllText(Path.Combine(sounds, "load-broken.ogg"), "not a clip");
        StartWith("load-good.wav");
        // Each of the two unreadable files gives one error line.
        Assert.Equal(2, Count("[Error:IxsazaNite Patches] Goblin soundpack: could not load"));
        // Both broken files carry weight 100, yet they are passed over and the good clip plays.
        Set("AlertClips", "load-empty.wav*100, load-broken.ogg*100, load-good.wav");
        Assert.Equal("load-good.wav", Played(World.Sound("Goblin", "alert")));
    }

    [Fact]
    public void NothingIsPatchedWithTheOldModNoSoundsFolderOrDisabled()
    {
        foreach (var start in new Action[]
        {
            () => Start(Path.Combine(AppContext.BaseDirectory, "x.dll"), typeof(OldPlugins.IxsazaGoblinsPlugin)),
            () => Start(Path.Combine(Dir, "x.dll")),
            () =>
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
                File.WriteAllText(ConfigPath, "[Goblin soundpack]\nEnabled = false\n");
                Start(Path.Combine(AppContext.BaseDirectory, "x.dll"));
            },
        })
        {
            // Reset clears the patches, plug-ins and config between cases.
            Reset();
            start();
            World.LoadWorld();
            Assert.False(Patched("Play") || Patched("Awake"));
            Assert.Equal("sfx_goblin_alert", Played(World.Sound("Goblin", "alert")));
        }
    }
}
