/*
 * Potion spawning is tested. At generation the plug-in turns valuables on tiny and small spots
 * into potions up to Potions Per Map, counting the game's own potions against that cap. Later
 * edits add or remove potions after a half-second pause. Potions it adds carry the OurPotion
 * marker; removal takes those first and never a held one. Next rebuilds the run on a chosen level
 * with a fixed random seed, so spot choices repeat.
 */
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace RainbowPotions.Tests;

public class SpawnTests
{
    [Fact]
    public void GenerationTurnsTinyAndSmallSpotsIntoPotionsUpToTheCap()
    {
        Host.Level(GameHost.Manor);
        ValuableSmallPotion[] potions = Host.Potions();
        // Five potions without any setting changed, all of them added, none on a medium spot.
        Assert.Equal(5, potions.Length);
        Assert.All(potions, p => Assert.True(Ours(p)));
        Assert.All(potions, p => Assert.NotEqual(ValuableVolume.Type.Medium, SpotOf(p.gameObject).VolumeType));
        Assert.Contains("[Info   :RainbowPotions] Found the small potion prefab: " + GameHost.PotionPath, BepInEx.Logging.Logger.Lines);
    }

    [Fact]
    public void ChangingTheCountMidLevelAddsAndRemovesPotions()
    {
        Host.Level(GameHost.Manor);
        Host.Set("Host", "Potions Per Map", 20);
        Engine.Run(1f);
        // 5 on the map and 7 free tiny and small spots: fewer than asked.
        ValuableSmallPotion[] potions = Host.Potions();
        Assert.Equal(12, potions.Length);
        Assert.All(potions, p => Assert.True(Ours(p)));
        Host.Set("Host", "Potions Per Map", 2);
        Engine.Run(1f);
        Assert.Equal(2, Host.Potions().Length);
    }

    [Fact]
    public void CapCountsTheGamesPotionsAndSwapsThoseOverItForFillers()
    {
        // Seed 22: the game alone puts potions in the first three of the Wizard's four tiny spots.
        Next(GameHost.Wizard, 22, ("Potions On Every Map", false));
        Assert.Equal(3, Host.Potions().Length);
        // With the switch off, seed 22 leaves only the game's three.
        Assert.All(Host.Potions(), p => Assert.False(Ours(p)));

        Next(GameHost.Wizard, 22, ("Potions Per Map", 1));
        Assert.False(Ours(Assert.Single(Host.Potions())));
        ValuableObject[] tiny = Valuables(ValuableVolume.Type.Tiny);
        Assert.Equal(4, tiny.Length);
        // Swapped-out potions give way to fillers: of the four tiny spots, three now hold a pocket
        // watch or ring.
        Assert.Equal(3, tiny.Count(v => v.name.StartsWith("Valuable Pocket Watch") || v.name.StartsWith("Valuable Ring")));

        // More potions asked than filled spots: only filled tiny and small spots turn, and entering adds none.
        Next(GameHost.Manor, 22, ("Potions Per Map", 20));
        // Only the seven filled tiny and small spots on this seed turn, short of the 20 asked.
        Assert.Equal(7, Host.Potions().Length);
        Assert.DoesNotContain(Valuables(ValuableVolume.Type.Medium), v => v.GetComponent<ValuableSmallPotion>() != null);
    }

    [Fact]
    public void LoweringRemovesAddedPotionsFirstButNeverAHeldOne()
    {
        Next(GameHost.Wizard, 22);
        ValuableSmallPotion[] potions = Host.Potions();
        // Two added potions join the game's three on this seed.
        Assert.Equal(2, potions.Count(Ours));
        ValuableSmallPotion held = potions.First(Ours);
        PhysGrabber.instance.Grab(held.GetComponent<PhysGrabObject>());
        Host.Set("Host", "Potions Per Map", 4);
        Engine.Run(1f);
        ValuableSmallPotion[] left = Host.Potions();
        // Lowering to 4 removes one added potion; the held one stays, and all three of the game's
        // remain.
        Assert.Equal(4, left.Length);
        Assert.Contains(held, left);
        Assert.Equal(3, left.Count(p => !Ours(p)));

        // The switch off removes added potions only, the one let go too.
        PhysGrabber.instance.Release();
        Host.Set("Host", "Potions On Every Map", false);
        Engine.Run(1f);
        // Switching off removes the released potion too, leaving the game's three.
        Assert.Equal(3, Host.Potions().Length);
        Assert.DoesNotContain(Host.Potions(), Ours);
    }

    [Fact]
    public void ChangesTakeEffectHalfASecondAfterTheLastEdit()
    {
        Host.Level(GameHost.Manor);
        int from = Host.LogCount;
        Host.Set("Host", "Potions Per Map", 6);
        Engine.Run(0.3f);
        Host.Set("Host", "Potions Per Map", 7);
        Engine.Run(0.4f);
        // 0.4 s after the last edit nothing has changed; by 0.6 s the count of 7 is in place.
        Assert.Equal(5, Host.Potions().Length);
        Engine.Run(0.2f);
        Assert.Equal(7, Host.Potions().Length);
        // A flicker of the switch changes nothing.
        Host.Set("Host", "Potions On Every Map", false);
        Engine.Frame();
        Host.Set("Host", "Potions On Every Map", true);
        Engine.Run(1f);
        Assert.Equal(7, Host.Potions().Length);
        // Only one count line is logged: the first edit was superseded and the off-then-on flicker
        // produced none.
        Assert.Equal(new[] { "[Info   :RainbowPotions] Potions per map set to 7: spawned 2 (wanted 2)." },
            Host.LogSince(from).Where(l => l.Contains("Potions ")));
    }

    [Fact]
    public void InMultiplayerTheHostUsesRoomObjectsAndAClientDoesNothing()
    {
        Host.Level(GameHost.Manor, multiplayer: true);
        Host.Set("Host", "Potions Per Map", 7);
        Engine.Run(1f);
        ValuableSmallPotion[] potions = Host.Potions();
        Assert.Equal(7, potions.Length);
        // Host-made potions are room objects, with a positive view id and owner actor 0.
        Assert.All(potions, p => Assert.True(p.GetComponent<PhotonView>().ViewID > 0 && p.GetComponent<PhotonView>().OwnerActorNr == 0));

        int destroyed = PhotonNetwork.Destroyed.Count;
        Host.Set("Host", "Potions Per Map", 3);
        Engine.Run(1f);
        Assert.Equal(3, Host.Potions().Length);
        // Going from 7 to 3 destroys four over the network.
        Assert.Equal(4, PhotonNetwork.Destroyed.Count - destroyed);

        PhotonNetwork.SetMasterClient(2);
        Host.Set("Host", "Potions Per Map", 10);
        Engine.Run(1f);
        Assert.Equal(3, Host.Potions().Length);
    }

    // The run moves on to a level generated with the given settings.
    private static void Next(Level level, int seed, params (string Key, object Value)[] settings)
    {
        Host.Level(GameHost.Manor);
        foreach ((string key, object value) in settings) Host.Set("Host", key, value);
        // Seeding before Boot makes the level's valuable choices repeat for the same seed.
        Random.InitState(seed);
        GameHost.Boot();
        Engine.Frame();
        GameHost.StartLevel(level);
        GameHost.AddPlayer("local", Vector3.zero, true);
        Engine.Run(1f);
    }

    // Added potions carry the plug-in's marker.
    private static bool Ours(ValuableSmallPotion p) => p.GetComponents<Component>().Any(c => c.GetType().Name == "OurPotion");

    private static ValuableVolume SpotOf(GameObject go)
        => Object.FindObjectsByType<ValuableVolume>(FindObjectsSortMode.None).Single(v => v.transform.position == go.transform.position);

    private static ValuableObject[] Valuables(ValuableVolume.Type type)
        => Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None).Where(v => SpotOf(v.gameObject).VolumeType == type).ToArray();
}
