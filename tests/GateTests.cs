/*
 * Gating by the room stamp and the route a grant takes are tested here. As master the plug-in
 * writes its actor number into the room property named by Stamp, and rewrites it whenever it
 * differs. A client tints potions and colours clouds only while that value names the current
 * master, and never grants. Grants go through Warden when it is enabled, and fall back to the
 * game's own command when Warden returns false or throws.
 */
using System;
using System.Linq;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using SharedUpgradesPlus.Services;
using UnityEngine;
using Xunit;
using Grant = LobbyWarden.Extras.Grant;
using Warden = LobbyWarden.Extras;

namespace RainbowPotions.Tests;

public class GateTests
{
    /// <summary>
    /// Room property key whose value is the actor number of the master that wrote it.
    /// </summary>
    private const string Stamp = "RainbowPotions.Host";

    [Fact]
    public void AsMasterTheRoomIsStampedWithinTwoSecondsAndAgainOverAnotherStamp()
    {
        Host.Level(multiplayer: true);
        Room room = PhotonNetwork.CurrentRoom;
        for (int i = 0; i < 2; i++)
        {
            Engine.Run(2.1f);
            Assert.Equal(1, room.CustomProperties[Stamp]);
            // A foreign value written between rounds must be replaced by 1 again within the next
            // 2.1 s.
            room.SetCustomProperties(new Hashtable { [Stamp] = 2 });
        }
    }

    [Fact]
    public void AClientIsActiveOnlyWhileTheStampIsTheCurrentMasters()
    {
        PlayerAvatar me = Host.Level(multiplayer: true);
        me.transform.position = new Vector3(500f, 0f, 0f);
        Color green = Resources.Load<GameObject>(GameHost.PotionPath).GetComponent<Light>().color;
        // The master changes to one without the mod: the stamp is still this client's.
        PhotonNetwork.SetMasterClient(2);
        // Stamp 1 names the old master and leaves this client inactive; stamp 2 matches master 2
        // and activates it.
        foreach ((int stamp, bool active) in new[] { (1, false), (2, true) })
        {
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { [Stamp] = stamp });
            // Only while active is a lying potion tinted, and the cloud of one broken at once.
            ValuableSmallPotion lying = Brk.Spawn(new Vector3(510f, 0f, stamp));
            ValuableSmallPotion broken = Brk.Break(new Vector3(500.5f, 1f, stamp));
            Engine.Run(0.5f);
            Assert.Equal(active, lying.GetComponent<Light>().color != green);
            Assert.Equal(active, broken.healAura.GetComponentInChildren<ParticleSystem>().main.startColor.color != green);
        }
        // The master grants, never a client.
        Assert.Empty(Brk.Levels("local"));
    }

    [Fact]
    public void AfterAMasterChangeTheNewMasterStampsTheRoom()
    {
        Host.Level(multiplayer: true);
        Room room = PhotonNetwork.CurrentRoom;
        PhotonNetwork.SetMasterClient(2);
        room.SetCustomProperties(new Hashtable { [Stamp] = 2 });
        Engine.Run(2.1f);
        // Not master, the local plug-in leaves the other master's 2 in place.
        Assert.Equal(2, room.CustomProperties[Stamp]);
        PhotonNetwork.SetMasterClient(1);
        Engine.Run(2.1f);
        // Master again, it overwrites the stamp with its own 1.
        Assert.Equal(1, room.CustomProperties[Stamp]);
    }

    [Fact]
    public void LobbyWardenGrantsPrivatelyTeamLevelsLeavePotionsOutUntilTheMainMenu()
    {
        Host.Level();
        Warden.Enabled = true;
        Host.Set("Host", "Upgrade Amount", 3);
        GameHost.AddPlayer("mate", new Vector3(30f, 0f, 0f), false, 2);
        int grants = Warden.Grants.Count;
        Brk.Break(new Vector3(0.5f, 1f, 0f));
        (int kind, int level) = Assert.Single(Brk.Levels("local"));
        string key = "playerUpgrade" + GameHost.UpgradeNames[kind];
        // Warden records one level-3 grant of the granted type for local.
        Assert.Equal((3, new Grant("local", GameHost.UpgradeNames[kind], 3, true)), (level, Assert.Single(Warden.Grants.Skip(grants))));
        // The mate's own 2 beat the 3 that potions gave.
        StatsManager.instance.dictionaryOfDictionaries[key]["mate"] = 2;
        Assert.Equal(2, SnapshotService.SnapshotTeamMaxLevels("joiner")[key]);
        // At the main menu the record of potion grants is cleared.
        RunManager.instance.levelCurrent = GameHost.MainMenu;
        Engine.Frame();
        // With the record cleared, the 3 that potions gave counts again as the team's maximum.
        Assert.Equal(3, SnapshotService.SnapshotTeamMaxLevels("joiner")[key]);
    }

    [Fact]
    public void WhenLobbyWardenReturnsFalseOrThrowsTheGamesCommandGrants()
    {
        Host.Level();
        // Off, LobbyWarden returns false; on, it throws: either way the game's command grants.
        int grants = Warden.Grants.Count, from = Host.LogCount;
        Brk.Break(new Vector3(0.5f, 1f, 0f));
        Assert.Equal(1, Brk.Sum("local"));
        Warden.Enabled = true;
        Harmony harmony = new Harmony("Tests.WardenFails");
        // Fail runs as a prefix, so Warden.Upgrade throws before it can record a grant.
        harmony.Patch(AccessTools.Method(typeof(Warden), nameof(Warden.Upgrade)), new HarmonyMethod(typeof(GateTests), nameof(Fail)));
        try { Brk.Break(new Vector3(0.5f, 1f, 0f)); }
        finally { harmony.UnpatchAll(harmony.Id); }
        Assert.Equal(2, Brk.Sum("local"));
        Assert.Equal(grants, Warden.Grants.Count);
        Assert.Contains(Host.LogSince(from), l => l.Contains("LobbyWarden upgrade failed, using the game's own command"));
    }

    [Fact]
    public void APlayerWithoutASteamIdGetsNothing()
    {
        PlayerAvatar me = Host.Level();
        me.steamID = "";
        Warden.Enabled = true;
        Brk.Break(new Vector3(0.5f, 1f, 0f));
        // Neither route grants: every upgrade dictionary stays empty.
        Assert.All(StatsManager.instance.dictionaryOfDictionaries.Values, Assert.Empty);
    }

    private static bool Fail() => throw new InvalidOperationException("lobby gone");
}
