/*
 * Potion looks and the held-potion chat are tested. Type, Shop and Builtin work out each potion's
 * expected colour: a hash of its view id, or of its instance id when it has none, picks one of 13
 * upgrades. That upgrade's shop colour or palette entry is the target. Tinted then checks five
 * colour slots by hue, and checks that the cork and the particles' fade to white are left alone.
 * Say drives frames until the chat speaks and reports how long it had been quiet.
 */
using System;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace RainbowPotions.Tests;

public class LookTests
{
    /// <summary>
    /// Tinted requires every checked slot to differ from this exact colour.
    /// </summary>
    private static readonly Color Green = new Color(0.25f, 0.95f, 0.35f, 0.8f);
    // The built-in palette, in the plug-in's type order.
    private static readonly int[] Palette =
    {
        70, 220, 90, 255, 215, 40, 40, 230, 230, 70, 120, 255, 255, 140, 40, 175, 120, 55, 160, 80, 235,
        255, 175, 225, 240, 55, 55, 50, 190, 150, 230, 55, 200, 205, 255, 55, 150, 160, 255
    };

    [Fact]
    public void EachPotionTakesItsUpgradesShopColour()
    {
        Host.Level(GameHost.Manor, multiplayer: true);
        Host.Set("Host", "Rainbow Potions Per Map", 0);
        // With no rainbow potions nothing cycles, so each glow holds a single colour.
        Engine.Run(2f);
        Assert.All(Host.Potions(), p => Tinted(p, Shop(p)));
    }

    [Fact]
    public void ShopColoursGiveWayToThePaletteWhenOffOrTooAlike()
    {
        Host.Level(GameHost.Manor);
        Host.Set("Host", "Rainbow Potions Per Map", 0);
        Host.Set("Visuals", "Use Shop Upgrade Colors", false);
        Engine.Run(1f);
        Assert.All(Host.Potions(), p => Tinted(p, Builtin(p)));

        int from = Host.LogCount;
        Host.Set("Visuals", "Use Shop Upgrade Colors", true);
        Engine.Frame();
        Assert.All(Host.Potions(), p => Tinted(p, Shop(p)));
        Assert.Contains("[Info   :RainbowPotions] Using shop upgrade colors (13/13 matched).", Host.LogSince(from));

        // The shop's list changes (the palette is rebuilt on a new item count): two upgrades now look alike.
        GameHost.AddItem(GameHost.UpgradeItems[12], Color.HSVToRGB(10 / 13f + 0.03f, 0.7f, 0.9f));
        GameHost.AddItem("Item Gun Shotgun", Color.black);
        Engine.Frame();
        // Two upgrades too alike in hue make the shop colours unusable, so all potions fall back
        // to the palette.
        Assert.All(Host.Potions(), p => Tinted(p, Builtin(p)));
    }

    [Fact]
    public void LogPotionMaterialsWritesANewPotionsMaterials()
    {
        int from = Host.LogCount;
        Host.Level(GameHost.Manor);
        Host.Set("Debug", "Log Potion Materials", true);
        // Raising the count spawns a new potion, whose four materials are logged.
        Host.Set("Host", "Potions Per Map", 6);
        Engine.Run(1f);
        string[] lines = Host.LogSince(from).Where(l => l.Contains("[potion material]")).ToArray();
        Assert.Equal(new[]
        {
            "material=Potion Glass (Instance) shader=Standard tex=none green=[_Color,_EmissionColor]",
            "material=Potion Cork (Instance) shader=Standard tex=none green=[]",
            "material=Break Particles Material (Instance) shader=Particles/Standard Unlit tex=none green=[_TintColor]",
            "material=Heal Cloud Material (Instance) shader=Particles/Standard Unlit tex=none green=[_TintColor]"
        }, lines.Select(l => l.Substring(l.IndexOf("material="))));
    }

    [Fact]
    public void APotionDoesNoDamageWhileTheSettingIsOn()
    {
        PlayerAvatar me = Host.Level(GameHost.Manor);
        ValuableSmallPotion[] potions = Host.Potions();
        potions[0].GetComponent<PhysGrabObjectImpactDetector>().ImpactPlayer(me);
        // Health stays at 100 with the setting on; with it off, the next impact costs 10.
        Assert.Equal(100, me.playerHealth.health);
        Host.Set("Host", "No Damage From Potions", false);
        // A frame lets the changed setting apply before the second potion hits.
        Engine.Frame();
        potions[1].GetComponent<PhysGrabObjectImpactDetector>().ImpactPlayer(me);
        Assert.Equal(90, me.playerHealth.health);
    }

    [Fact]
    public void HoldingAPotionMakesThePlayerSayAnIntroThenHints()
    {
        ValuableSmallPotion potion = Held();
        (string text, Color color, _) = Say(1f);
        Assert.EndsWith("do?", text);
        Assert.Equal(Shop(potion), color);
        (text, color, _) = Say(10f);
        Assert.DoesNotContain("do?", text);
        Assert.Equal(Shop(potion), color);

        PhysGrabber.instance.Release();
        // Once released, nothing is said for 20 s.
        Assert.Null(Say(20f).Text);
    }

    [Fact]
    public void HintsComeEveryIntervalWithoutRepeatingOrCuttingIn()
    {
        ValuableSmallPotion potion = Held();
        Host.Set("Visuals", "Hint Interval", 3f);
        // The game is already speaking a long line: the intro waits for it.
        ChatManager.instance.PossessChatScheduleStart(0);
        ChatManager.instance.PossessChat(ChatManager.PossessChatID.None, new string('a', 120), 1f, Color.white);
        ChatManager.instance.PossessChatScheduleEnd();
        // Nothing is said for 4 s while the long line plays; the intro follows within 3 s more.
        Assert.Null(Say(4f).Text);
        Assert.EndsWith("do?", Say(3f).Text);

        string last = null;
        for (int i = 0; i < 8; i++)
        {
            (string text, Color color, float quiet) = Say(10f);
            // Consecutive hints never repeat.
            Assert.NotEqual(last, text);
            Assert.Equal(Shop(potion), color);
            // The first hint follows the intro sooner; then each waits Hint Interval plus up to 4 s of quiet.
            if (i > 0) Assert.InRange(quiet, 3f, 7f + Engine.Step);
            last = text;
        }

        Host.Set("Visuals", "Hints Enabled", false);
        Assert.Null(Say(20f).Text);
    }

    // A fresh map with the first potion in the local player's hand.
    private static ValuableSmallPotion Held()
    {
        // No rainbow potions and a second of frames, so the first potion is tinted in its type's
        // colour when grabbed.
        Host.Level(GameHost.Manor);
        Host.Set("Host", "Rainbow Potions Per Map", 0);
        Engine.Run(1f);
        ValuableSmallPotion potion = Host.Potions()[0];
        PhysGrabber.instance.Grab(potion.GetComponent<PhysGrabObject>());
        return potion;
    }

    // Runs frames until the player says a line: the line, and how long the chat was quiet before it.
    private static (string Text, Color Color, float Quiet) Say(float within)
    {
        ChatManager chat = ChatManager.instance;
        int n = chat.Spoken.Count;
        float quietFrom = Time.time;
        for (float t = 0; t < within && chat.Spoken.Count == n; t += Engine.Step)
        {
            // While the game is speaking, the start of quiet keeps moving, so Quiet counts only
            // the time since the chat was last busy.
            if (chat.StateIsPossessed()) quietFrom = Time.time;
            Engine.Frame();
        }
        // With nothing said, Text is null and Quiet is the whole wait.
        return chat.Spoken.Count == n ? (null, default, within) : (chat.Spoken[n].Text, chat.Spoken[n].Color, chat.Spoken[n].Time - quietFrom);
    }

    // The potion's type: its view id, else its instance id, hashed over the 13 upgrades.
    private static int Type(ValuableSmallPotion p)
    {
        int id = p.GetComponent<PhotonView>().ViewID;
        // A view id of 0 or less means the potion has no network id, so the instance id is used.
        if (id <= 0) id = p.gameObject.GetInstanceID();
        // The id is taken as unsigned and multiplied with wraparound, then its high bits are
        // folded in by xor before taking a remainder of 13, giving 0 to 12.
        uint x = unchecked((uint)id * 0x9E3779B1u);
        return (int)((x ^ (x >> 15)) % 13);
    }

    private static Color Shop(ValuableSmallPotion p) => StatsManager.instance.itemDictionary[GameHost.UpgradeItems[Type(p)]].colorPreset.colorMain;
    /// <summary>
    /// Three palette entries per type, red, green and blue out of 255: type 2 reads entries 6, 7
    /// and 8.
    /// </summary>
    private static Color Builtin(ValuableSmallPotion p) => new Color(Palette[Type(p) * 3] / 255f, Palette[Type(p) * 3 + 1] / 255f, Palette[Type(p) * 3 + 2] / 255f);

    // The potion's green parts took the colour's hue; the cork and the particles' fade to white stay.
    private static void Tinted(ValuableSmallPotion p, Color want)
    {
        Material[] mats = p.GetComponent<MeshRenderer>().materials;
        ParticleSystem ps = p.breakParticles[0];
        GradientColorKey[] keys = ps.colorOverLifetime.color.gradient.colorKeys;
        foreach (Color got in new[] { mats[0].color, p.GetComponent<Light>().color, ps.main.startColor.color, keys[0].color,
                     ps.GetComponent<ParticleSystemRenderer>().materials[0].GetColor("_TintColor") })
        {
            Assert.NotEqual(Green, got);
            Color.RGBToHSV(want, out float h, out _, out _);
            Color.RGBToHSV(got, out float g, out _, out _);
            // Hue distance wraps around the circle: hues 0.9995 and 0.0005 are 0.001 apart, within
            // the 0.002 limit.
            Assert.True(Math.Min(Math.Abs(h - g), 1 - Math.Abs(h - g)) < 0.002f, $"{got} is not the hue of {want}");
        }
        Assert.Equal(new Color(0.55f, 0.35f, 0.2f), mats[1].color);
        Assert.Equal(Color.white, keys[1].color);
    }
}
