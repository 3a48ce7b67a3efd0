/*
 * Breaking a potion is checked end to end: who it upgrades and by how much, how big its heal cloud
 * is and how fast it pays out, which colour the flash, cloud and screen overlay take, and what
 * goes over the network. Each test starts a level through Host.Level, arranges players and
 * settings, and breaks a potion through Brk. It then reads levels back from StatsManager, or log
 * lines written since a remembered Host.LogCount. Colours are compared by hue alone, against the
 * shop colour of the type Brk.Levels reports as granted.
 */
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace RainbowPotions.Tests;

public class BreakTests
{
    [Fact]
    public void ABreakGrantsThePlayerHitThePotionsUpgradeTimesUpgradeAmount()
    {
        PlayerAvatar me = Host.Level();
        // With two per break, the single upgrade type granted must show level 2, not 1.
        Host.Set("Host", "Upgrade Amount", 2);
        // Spawned, not broken, so it lies for half a second and gets tinted before its glow's hue
        // is read.
        ValuableSmallPotion potion = Brk.Spawn(new Vector3(0.5f, 1f, 0f));
        Engine.Run(0.5f);
        float hue = Brk.Hue(potion.GetComponent<Light>().color);
        int from = Host.LogCount;
        // An impact on the local avatar breaks the potion with that player as the one hit.
        potion.GetComponent<PhysGrabObjectImpactDetector>().ImpactPlayer(me);
        (int kind, int level) = Assert.Single(Brk.Levels("local"));
        Assert.Equal(2, level);
        // The type granted is the one whose shop colour the potion's glow already showed, to two
        // decimals of hue.
        Assert.Equal(Brk.Hue(Brk.Shop(kind)), hue, 2);
        Assert.Contains(Host.LogSince(from), l => l.Contains("broke on local: +2."));
    }

    [Fact]
    public void TheTargetIsTheNearestStandingColliderElseABodyElseTheHolder()
    {
        PlayerAvatar me = Host.Level();
        PlayerAvatar other = GameHost.AddPlayer("other", new Vector3(2f, 0f, 0f), false, 2);
        // At (1.3, 1, 0) the potion is 0.7 m across from other at x = 2 but 1.3 m from local at
        // the origin, so other wins.
        Assert.Equal("other", Hit(new Vector3(1.3f, 1f, 0f)));
        other.isDisabled = true;
        // A disabled player no longer stands, so the farther local player is hit.
        Assert.Equal("local", Hit(new Vector3(1.3f, 1f, 0f)));
        // Without its collider a player is a body 1.8 m tall; past the radius nobody is hit.
        me.GetComponentInChildren<CapsuleCollider>().enabled = false;
        Assert.Equal("local", Hit(new Vector3(0f, 4.5f, 0f)));
        int from = Host.LogCount;
        Assert.Null(Hit(new Vector3(0f, 5f, 0f)));
        Assert.Contains(Host.LogSince(from), l => l.Contains("nobody hit: no upgrade"));
        Assert.Equal("local", Hit(new Vector3(20f, 1f, 0f), hold: true));
    }

    [Fact]
    public void TheHealCloudHandsOutItsPoolEveryFifthOfASecondInThePotionsColour()
    {
        PlayerAvatar me = Host.Level();
        me.transform.position = new Vector3(100f, 0f, 0f);
        (me.playerHealth.health, me.playerHealth.maxHealth) = (1, 200);
        Host.Set("Host", "Heal Percent", 100);
        // Broken before the potion is ever tinted: the cloud is green until matched to the break.
        ValuableSmallPotion potion = Brk.Break(new Vector3(101f, 1f, 0f));
        Engine.Run(0.5f);
        int kind = Assert.Single(Brk.Levels("local")).Key;
        // Half a second after the break, the cloud's particles start in the granted type's hue.
        Assert.Equal(Brk.Hue(Brk.Shop(kind)), Brk.Hue(potion.healAura.GetComponentInChildren<ParticleSystem>().main.startColor.color), 2);
        // 200 takes 20 ticks of 10: only a cloud ticking every 0.2 s for long enough hands it all out.
        Engine.Run(4.5f);
        Assert.Equal(200, me.playerHealth.health);
    }

    [Fact]
    public void TheHealPoolIsAShareForEachStandingPlayerInTheRingPlusTheOneHit()
    {
        PlayerAvatar me = Host.Level();
        Host.Set("Host", "Heal Percent", 25);
        me.playerHealth.maxHealth = 120;
        GameHost.AddPlayer("near", new Vector3(5.5f, 0f, 0f), false, 2).playerHealth.maxHealth = 105;
        // down is the nearest but disabled, and far stands 6 m off, so neither adds a share.
        GameHost.AddPlayer("down", new Vector3(1f, 0f, 1f), false, 3).isDisabled = true;
        GameHost.AddPlayer("far", new Vector3(7f, 0f, 0f), false, 4);
        // 25 % of 120, and of 105 rounded up for "near", inside the 4 m ring plus a metre.
        Assert.Equal(30 + 27, Brk.Break(new Vector3(1f, 1f, 0f)).healthPool);
        // The holder, hit far from everyone, still adds a share.
        Assert.Equal(30, Brk.Break(new Vector3(30f, 1f, 0f), hold: true).healthPool);
        Host.Set("Host", "Heal Enabled", false);
        // Switched off, no player adds anything and the pool stays 0.
        Assert.Equal(0, Brk.Break(new Vector3(1f, 1f, 0f)).healthPool);
    }

    [Fact]
    public void TheUpgradeFlashesInThePotionsColourWithTheCameraEffectAndStats()
    {
        PlayerAvatar me = Host.Level();
        Brk.Break(new Vector3(0.5f, 1f, 0f));
        int kind = Assert.Single(Brk.Levels("local")).Key;
        Engine.Run(0.5f);
        Assert.Equal(new[] { Brk.Shop(kind) }, me.playerHealth.Flashes);
        // The camera upgrade effect and the stats display each run once for the one level.
        Assert.Equal((1, 1), (CameraGlitch.Instance.Upgrades, StatsUI.instance.Shown));
    }

    [Fact]
    public void InMultiplayerTheGrantGoesByRpcToAllAndTheEffectToTheOthers()
    {
        PlayerAvatar me = Host.Level(multiplayer: true);
        // Counts taken before the break let Skip isolate the traffic this break causes.
        int rpcs = PhotonNetwork.Rpcs.Count, sent = PhotonNetwork.Sent.Count;
        Brk.Break(new Vector3(0.5f, 1f, 0f));
        int kind = Assert.Single(Brk.Levels("local")).Key;
        SentRpc rpc = Assert.Single(PhotonNetwork.Rpcs.Skip(rpcs));
        Assert.Equal(("TesterUpgradeCommandRPC", RpcTarget.All), (rpc.Method, rpc.Target));
        // The RPC names the player by steam id and the upgrade by name, with amount 1 since
        // Upgrade Amount is unchanged here.
        Assert.Equal(new object[] { "local", GameHost.UpgradeNames[kind], 1 }, rpc.Args);
        SentEvent ev = Assert.Single(PhotonNetwork.Sent.Skip(sent));
        Assert.Equal(ReceiverGroup.Others, ev.Receivers);
        // Only the others get the effect event, carrying the avatar's view id, the type index and
        // the amount.
        Assert.Equal(new object[] { me.GetComponent<PhotonView>().ViewID, kind, 1 }, ev.Content);
    }

    [Fact]
    public void AClientPlaysTheMastersUpgradeEventAndIgnoresAnyoneElses()
    {
        Host.Level(multiplayer: true);
        PlayerAvatar other = GameHost.AddPlayer("other", new Vector3(5f, 0f, 0f), false, 2);
        PhotonNetwork.SetMasterClient(2);
        // Two upgrades of type 3 for the other player: sent by actor 1, then by the master.
        object[] data = { other.GetComponent<PhotonView>().ViewID, 3, 2 };
        foreach (int sender in new[] { 1, 2 })
        {
            PhotonNetwork.NetworkingClient.OnEvent(new EventData { Code = 147, Sender = sender, CustomData = data });
            Engine.Run(1f);
        }
        // Only the master's event counts, and its amount of 2 shows as two flashes; the one from
        // actor 1 adds none.
        Assert.Equal(new[] { Brk.Shop(3), Brk.Shop(3) }, other.playerHealth.Flashes);
    }

    [Fact]
    public void AHealNearAFreshBreakTintsTheScreenOverlayWhileItPlays()
    {
        PlayerAvatar me = Host.Level();
        me.transform.position = new Vector3(200f, 0f, 0f);
        // Below full health, so the heal near the break plays the overlay.
        me.playerHealth.health = 50;
        // The overlay draws with a green material that other graphics share; that one stays green.
        Material shared = new Material(Shader.Find("UI/Default"));
        shared.SetColor("_Color", new Color(0.2f, 1f, 0.3f));
        Graphic[] graphics = CameraGlitch.Instance.ActiveParent.GetComponentsInChildren<Graphic>(true);
        foreach (Graphic g in graphics) g.material = shared;
        Brk.Break(new Vector3(200.5f, 1f, 0f));
        int kind = Assert.Single(Brk.Levels("local")).Key;
        Engine.Run(0.5f);
        Assert.All(Overlay(), c => Assert.Equal(Brk.Hue(Brk.Shop(kind)), Brk.Hue(c), 2));
        Assert.All(graphics, g => Assert.Equal(Brk.Hue(Brk.Shop(kind)), Brk.Hue(g.materialForRendering.GetColor("_Color")), 2));
        // The tint reaches each graphic's rendered material while the shared material itself keeps
        // its green.
        Assert.Equal(new Color(0.2f, 1f, 0.3f), shared.GetColor("_Color"));
        // Once that is over, a heal far from any break looks as the game draws it.
        Engine.Run(4f);
        me.transform.position = new Vector3(300f, 0f, 0f);
        CameraGlitch.Instance.PlayShortHeal();
        Engine.Frame();
        Assert.All(Overlay(), c => Assert.Equal(Brk.Hue(new Color(0.2f, 1f, 0.3f)), Brk.Hue(c), 3));
    }

    /// <summary>
    /// Colours of every graphic under the overlay's active parent, inactive ones included.
    /// </summary>
    private static IEnumerable<Color> Overlay() => CameraGlitch.Instance.ActiveParent.GetComponentsInChildren<Graphic>(true).Select(g => g.color);

    // Who gained an upgrade from a potion breaking there.
    private static string Hit(Vector3 at, bool hold = false)
    {
        // Steam ids and level sums are taken per player before the break; SingleOrDefault gives
        // null when nobody gained and throws if two did.
        string[] ids = SemiFunc.PlayerGetAll().Select(p => p.steamID).ToArray();
        int[] before = ids.Select(Brk.Sum).ToArray();
        Brk.Break(at, hold);
        return ids.Where((id, i) => Brk.Sum(id) > before[i]).SingleOrDefault();
    }
}

/// <summary>
/// Shared helpers for potion tests: spawn or break from the prefab, and read levels and colours.
/// </summary>
internal static class Brk
{
    internal static ValuableSmallPotion Spawn(Vector3 at)
        => Object.Instantiate(Resources.Load<GameObject>(GameHost.PotionPath), at, Quaternion.identity).GetComponent<ValuableSmallPotion>();

    /// <summary>A fresh potion breaks at a point, held by the local player if asked.</summary>
    internal static ValuableSmallPotion Break(Vector3 at, bool hold = false)
    {
        ValuableSmallPotion p = Spawn(at);
        // Grabbing first makes the local player the holder that the target falls back to.
        if (hold) PhysGrabber.instance.Grab(p.GetComponent<PhysGrabObject>());
        // PotionBreak is called with no impact, so the target comes from the break's position or
        // the holder.
        p.PotionBreak();
        return p;
    }

    /// <summary>A player's upgrades: type index (GameHost.UpgradeNames order) to level.</summary>
    internal static Dictionary<int, int> Levels(string sid) => Enumerable.Range(0, GameHost.UpgradeNames.Length)
        .Where(i => StatsManager.instance.Level(GameHost.UpgradeNames[i], sid) > 0)
        .ToDictionary(i => i, i => StatsManager.instance.Level(GameHost.UpgradeNames[i], sid));

    internal static int Sum(string sid) => Levels(sid).Values.Sum();

    internal static Color Shop(int kind) => StatsManager.instance.itemDictionary[GameHost.UpgradeItems[kind]].colorPreset.colorMain;

    internal static float Hue(Color c)
    {
        // Hue alone, 0 to 1, so brightness or saturation changes in a tint don't break a
        // comparison.
        Color.RGBToHSV(c, out float h, out _, out _);
        return h;
    }
}
