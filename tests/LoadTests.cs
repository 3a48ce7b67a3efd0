/*
 * Loading the plug-in is tested: the config file it writes, the clamped values it starts with, the
 * game methods it patches, and the conflict check that later logs methods other Harmony owners
 * also patch.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace RainbowPotions.Tests;

public class LoadTests
{
    [Fact]
    public void LoadWritesTheConfigPatchesTheGameAndRunsStart()
    {
        // Reading Host.Plugin is enough to load it.
        _ = Host.Plugin;
        string cfg = File.ReadAllText(Host.ConfigPath);
        // Fourteen entries across the four sections checked next.
        Assert.Equal(14, Host.Config.Keys.Count);
        foreach (string section in new[] { "[Host]", "[General]", "[Visuals]", "[Debug]" }) Assert.Contains(section, cfg);
        Assert.Contains("## How many potions lie on a map", cfg);
        Assert.Contains("# Acceptable value range: From 0 to 20", cfg);
        Assert.Contains("Menu Key = F3", cfg);
        // The player's edits count at the start, clamped to their range.
        Assert.Equal(7, Host.AtStart["Potions Per Map"]);
        Assert.Equal(100, Host.AtStart["Heal Percent"]);

        Assert.Contains("[Info   :RainbowPotions] RainbowPotions 1.3.0 loaded.", BepInEx.Logging.Logger.Lines);
        foreach (var m in new[] { typeof(ValuableDirector).GetMethod("SpawnValuable"), typeof(ValuableSmallPotion).GetMethod("PotionBreak"),
                     typeof(CameraGlitch).GetMethod("PlayShortHeal"), typeof(CameraGlitch).GetMethod("PlayLongHeal") })
            Assert.Contains("Sytelin.RainbowPotions", Harmony.GetPatchInfo(m).Owners);
        // Start ran Compat.Init: the installed sharing mod is patched.
        Assert.Contains(BepInEx.Logging.Logger.Lines, l => l.Contains("SharedUpgradesPlus found"));
    }

    [Fact]
    public void ConflictCheckNamesMethodsAnotherModAlsoPatches()
    {
        Host.Level();
        new Harmony("Other.Mod").Patch(typeof(ValuableSmallPotion).GetMethod("PotionBreak"),
            postfix: new HarmonyMethod(AccessTools.Method(typeof(LoadTests), nameof(Nothing))));
        int from = Host.LogCount;
        while (Time.realtimeSinceStartup < 16f) Engine.Frame();
        Assert.Contains(Host.LogSince(from), l => l.Contains("Conflict check: game methods also patched by other mods: ValuableSmallPotion.PotionBreak (also: Other.Mod)"));
    }

    /// <summary>
    /// Empty postfix, there so another owner patches PotionBreak.
    /// </summary>
    private static void Nothing() { }
}
