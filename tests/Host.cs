using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Photon.Pun;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("RainbowPotions.Tests.LoadFirst", "RainbowPotions.Tests")]

namespace RainbowPotions.Tests;

/// <summary>The load tests run first: the conflict check happens once, 15 s after start.</summary>
public class LoadFirst : ITestCollectionOrderer
{
    public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections)
        => collections.OrderBy(c => c.DisplayName.Contains(nameof(LoadTests)) ? 0 : c.DisplayName.Contains(nameof(MenuLegacyInputOffTests)) ? 2 : 1);
}

/// <summary>The game with the plug-in loaded once through the loader, as the game starts it.</summary>
internal static class Host
{
    internal static readonly string ConfigPath = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config", "Sytelin.RainbowPotions.cfg");
    private static BaseUnityPlugin _plugin;

    internal static BaseUnityPlugin Plugin
    {
        get
        {
            if (_plugin != null) return _plugin;
            // A player's edits from an earlier start: one in range, one above it.
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, "[Host]\nPotions Per Map = 7\nHeal Percent = 150\n");
            // The two upgrade mods are installed beside it; LobbyWarden stays off unless a test turns it on.
            LobbyWarden.Extras.Enabled = false;
            Assembly.Load("SharedUpgradesPlus");
            GameHost.Boot();
            _plugin = Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "RainbowPotions.dll")).Single();
            foreach (ConfigDefinition def in Config.Keys) AtStart[def.Key] = Config[def].BoxedValue;
            Engine.Frame();
            return _plugin;
        }
    }

    internal static readonly Dictionary<string, object> AtStart = new Dictionary<string, object>();
    internal static ConfigFile Config => Plugin.Config;

    internal static void Set(string section, string key, object value) => Config[new ConfigDefinition(section, key)].BoxedValue = value;

    /// <summary>A fresh single-player (or hosted) run with default settings and one level generated.</summary>
    internal static PlayerAvatar Level(Level level = null, bool multiplayer = false, int seed = 1)
    {
        _ = Plugin;
        if (PhotonNetwork.InRoom) PhotonNetwork.LeaveRoom();
        foreach (ConfigDefinition def in Config.Keys) Config[def].BoxedValue = Config[def].DefaultValue;
        LobbyWarden.Extras.Enabled = false;
        UnityEngine.Random.InitState(seed);
        GameHost.Boot(multiplayer);
        if (multiplayer) PhotonNetwork.JoinRoom(1, 2);
        Engine.Frame();
        GameHost.StartLevel(level ?? GameHost.Manor);
        PlayerAvatar me = GameHost.AddPlayer("local", Vector3.zero, true);
        Engine.Run(1f);
        return me;
    }

    internal static int LogCount => BepInEx.Logging.Logger.Lines.Count;
    internal static IEnumerable<string> LogSince(int from) => BepInEx.Logging.Logger.Lines.Skip(from);

    internal static ValuableSmallPotion[] Potions() => UnityEngine.Object.FindObjectsByType<ValuableSmallPotion>(FindObjectsSortMode.None);
}
