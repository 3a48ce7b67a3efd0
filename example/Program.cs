// The start: does the host's part only. It starts the engine stand-in, loads the plug-in through the loader
// stand-in, starts a single-player run on a generated map and runs about 20 s of frames with a short scripted
// player. The loader's log and the chat are printed as they happen.
using System;
using System.IO;
using BepInEx.Bootstrap;
using UnityEngine;

Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "RainbowPotions.dll"));
GameHost.Boot();
Engine.Run(1f);

GameHost.StartLevel(GameHost.Manor);
PlayerAvatar me = GameHost.AddPlayer("76561190000000001", Vector3.zero, true);
GameHost.AddPlayer("76561190000000002", new Vector3(2f, 0f, 0f), false, 2);
Engine.Run(1f);
Console.WriteLine($"Potions on the map: {UnityEngine.Object.FindObjectsByType<ValuableSmallPotion>(FindObjectsSortMode.None).Length}");

// Pick a potion up and hold it long enough to hear the intro and a hint.
ValuableSmallPotion potion = UnityEngine.Object.FindObjectsByType<ValuableSmallPotion>(FindObjectsSortMode.None)[0];
PhysGrabber.instance.Grab(potion.GetComponent<PhysGrabObject>());
potion.transform.position = me.transform.position + new Vector3(0.3f, 1.2f, 0.3f);
Engine.Run(8f);

// Break it against the player, who is hurt from earlier in the level.
me.playerHealth.Hurt(60);
potion.GetComponent<PhysGrabObjectImpactDetector>().ImpactPlayer(me);
PhysGrabber.instance.Release();
Engine.Run(4f);
Console.WriteLine($"Health {me.playerHealth.health}/{me.playerHealth.maxHealth}, camera upgrade effects {CameraGlitch.Instance.Upgrades}");

// Open the menu with the menu key, turn "Potions on every map" off with a click and close it; the added potions
// go. Then turn it back on the same way, so the next start finds the settings as they were.
for (int i = 0; i < 2; i++)
{
    Input.PressKey(KeyCode.F3);
    Engine.Run(0.5f);
    GUIHost.Click("Potions on every map");
    Engine.Run(0.5f);
    Input.PressKey(KeyCode.F3);
    Engine.Run(2f);
}
Console.WriteLine("Config file: " + Path.Combine(Environment.CurrentDirectory, "BepInEx", "config", "Sytelin.RainbowPotions.cfg"));
