/*
 * Rainbow potions are tested: which potions are picked and kept to the quota, what a break grants
 * and shows, and how a client learns the picks from the room. Cycling finds them by comparing
 * every potion's glow before and after 0.3 s of frames.
 */
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace RainbowPotions.Tests;

public class RainbowTests
{
    [Fact]
    public void ARainbowPotionCyclesAndBreaksIntoSeveralDifferentUpgradesAndRainbowEffects()
    {
        PlayerAvatar me = Host.Level();
        me.transform.position = new Vector3(400f, 0f, 0f);
        Host.Set("Host", "Upgrade Amount", 2);
        // Without touching the quota, exactly one potion cycles.
        ValuableSmallPotion rainbow = Assert.Single(Cycling());
        rainbow.transform.position = new Vector3(400.5f, 1f, 0f);
        int from = Host.LogCount;
        rainbow.GetComponent<PhysGrabObjectImpactDetector>().ImpactPlayer(me);
        Engine.Run(0.3f);
        // Three types, each raised by the Upgrade Amount of 2.
        Assert.Equal(new[] { 2, 2, 2 }, Brk.Levels("local").Values);
        Assert.Contains(Host.LogSince(from), l => System.Text.RegularExpressions.Regex.IsMatch(l, @"Rainbow potion broke on local: \+2 [^,]+, [^,]+, [^,]+\. "));
        foreach (GameObject go in new[] { rainbow.breakParticles[0].gameObject, rainbow.healAura })
            Assert.Equal(ParticleSystemGradientMode.RandomColor, go.GetComponentInChildren<ParticleSystem>().main.startColor.mode);
    }

    [Fact]
    public void ABrokenRainbowCountsTowardTheQuotaWhileOneThatVanishesIsReplaced()
    {
        Host.Level();
        Host.Set("Host", "Rainbow Potions Per Map", 2);
        Engine.Run(0.6f);
        ValuableSmallPotion[] two = Cycling();
        Assert.Equal(2, two.Length);
        two[0].PotionBreak();
        Engine.Run(1f);
        // The broken one still counts toward the quota of 2, so no other potion starts cycling.
        Assert.Equal(new[] { two[1] }, Cycling());
        Object.Destroy(two[1].gameObject);
        Engine.Run(1f);
        // A destroyed one no longer counts, so a replacement is picked.
        Assert.Single(Cycling());
    }

    [Fact]
    public void PicksPreferPotionsNobodyHolds()
    {
        Host.Level();
        ValuableSmallPotion[] all = Host.Potions();
        foreach (ValuableSmallPotion free in all.Take(2))
        {
            Host.Set("Host", "Rainbow Potions Per Map", 0);
            Engine.Run(0.6f);
            // Every potion but one is marked held before the quota returns to 1.
            foreach (ValuableSmallPotion p in all) p.GetComponent<PhysGrabObject>().grabbed = p != free;
            Host.Set("Host", "Rainbow Potions Per Map", 1);
            Engine.Run(0.6f);
            // Clearing to 0 first forces a fresh pick in each round, and it lands on the one free
            // potion.
            Assert.Equal(new[] { free }, Cycling());
        }
    }

    [Fact]
    public void AClientMarksThePotionsTheRoomLists()
    {
        Host.Level(multiplayer: true);
        PhotonNetwork.SetMasterClient(2);
        foreach (ValuableSmallPotion p in Host.Potions().Take(2))
        {
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable
                { ["RainbowPotions.Host"] = 2, ["RainbowPotions.Rainbow"] = new[] { p.GetComponent<PhotonView>().ViewID } });
            Engine.Run(0.1f);
            Assert.Equal(new[] { p }, Cycling());
        }
    }

    // The potions whose glow changes colour within a third of a second.
    private static ValuableSmallPotion[] Cycling()
    {
        ValuableSmallPotion[] all = Host.Potions();
        Color[] before = all.Select(p => p.GetComponent<Light>().color).ToArray();
        Engine.Run(0.3f);
        // Destroyed potions test false and are skipped.
        return all.Where((p, i) => p && p.GetComponent<Light>().color != before[i]).ToArray();
    }
}
