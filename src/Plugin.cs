using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace RainbowPotions;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// This is also the Harmony id, and LogSharedMethods finds this mod's patches by this owner
    /// name.
    /// </summary>
    public const string PluginGuid = "Sytelin.RainbowPotions";
    public const string PluginName = "RainbowPotions";
    public const string PluginVersion = "1.3.0";

    /// <summary>Custom room property holding the actor number of the host client that has the mod.</summary>
    internal const string RoomKey = "RainbowPotions.Host";

    internal static ManualLogSource Log;
    internal static Plugin Instance;

    internal static ConfigEntry<bool> HealEnabled;
    internal static ConfigEntry<int> HealPercent;
    internal static ConfigEntry<int> UpgradeAmount;
    internal static ConfigEntry<float> AffectRadius;
    internal static ConfigEntry<bool> SpawnEverywhere;
    internal static ConfigEntry<int> PotionsPerMap;
    internal static ConfigEntry<bool> NoDamage;
    internal static ConfigEntry<int> RainbowPerMap;
    internal static ConfigEntry<int> RainbowUpgrades;
    internal static ConfigEntry<bool> UseShopColors;
    internal static ConfigEntry<bool> HintsEnabled;
    internal static ConfigEntry<float> HintInterval;
    internal static ConfigEntry<KeyCode> MenuKey;
    internal static ConfigEntry<bool> LogMaterials;

    /// <summary>RPC references of the upgrades this mod knows how to grant, by type index.</summary>
    internal static readonly string[] RpcNames =
    {
        "Health", "Stamina", "ExtraJump", "MapPlayerCount", "Launch",
        "TumbleClimb", "DeathHeadBattery", "TumbleWings", "Speed",
        "CrouchRest", "Strength", "Throw", "Range"
    };

    private Harmony _harmony;
    private float _roomTimer;

    private void Awake()
    {
        Log = Logger;
        Instance = this;

        HealEnabled = Config.Bind("Host", "Heal Enabled", true,
            "When a potion breaks it still heals players nearby (on top of the upgrade).");
        HealPercent = Config.Bind("Host", "Heal Percent", 50,
            new ConfigDescription("How much of a player's max HP a broken potion heals (in percent).",
                new AcceptableValueRange<int>(0, 100)));
        UpgradeAmount = Config.Bind("Host", "Upgrade Amount", 1,
            new ConfigDescription("How many upgrade levels a broken potion gives.",
                new AcceptableValueRange<int>(1, 5)));
        AffectRadius = Config.Bind("Host", "Affect Radius", 3f,
            new ConfigDescription("Players within this many meters of the breaking potion get the upgrade and heal.",
                new AcceptableValueRange<float>(0.5f, 10f)));
        SpawnEverywhere = Config.Bind("Host", "Potions On Every Map", true,
            "Potions normally only spawn on the Wizard map. Turn this on to let them spawn on every map.");
        PotionsPerMap = Config.Bind("Host", "Potions Per Map", 5,
            new ConfigDescription("How many potions lie on a map (up to this number, depending on the free spots). Max 20.",
                new AcceptableValueRange<int>(0, 20)));
        NoDamage = Config.Bind("Host", "No Damage From Potions", true,
            "A potion that breaks on a player does no damage.");
        RainbowPerMap = Config.Bind("Host", "Rainbow Potions Per Map", 1,
            new ConfigDescription("How many potions per map are a rainbow potion (it keeps changing color and holds several random upgrades).",
                new AcceptableValueRange<int>(0, 5)));
        RainbowUpgrades = Config.Bind("Host", "Rainbow Potion Upgrades", 3,
            new ConfigDescription("How many different random upgrades a rainbow potion gives.",
                new AcceptableValueRange<int>(1, RpcNames.Length)));
        MenuKey = Config.Bind("General", "Menu Key", KeyCode.F3,
            "Key that opens the Rainbow Potions settings menu.");
        UseShopColors = Config.Bind("Visuals", "Use Shop Upgrade Colors", true,
            "Use the exact colors of the upgrades in the shop. If off (or unusable) a built-in palette is used.");
        HintsEnabled = Config.Bind("Visuals", "Hints Enabled", true,
            "Your character mumbles hints about the potion you are holding.");
        HintInterval = Config.Bind("Visuals", "Hint Interval", 8f,
            new ConfigDescription("Seconds between hints while holding a potion.",
                new AcceptableValueRange<float>(3f, 30f)));
        LogMaterials = Config.Bind("Debug", "Log Potion Materials", false,
            "Writes the potion's materials to the BepInEx log (helps with troubleshooting colors).");

        // The settings menu saves once at the end instead of on every keystroke.
        Config.SaveOnConfigSet = false;

        gameObject.AddComponent<SettingsMenu>();

        _harmony = new Harmony(PluginGuid);
        // PatchAll applies every [HarmonyPatch] class in this assembly, including HealGlitchPatch.
        _harmony.PatchAll(typeof(Plugin).Assembly);
        Log.LogInfo($"{PluginName} {PluginVersion} loaded.");
    }

    // Other mods may patch the same game methods as ours; surface those
    // shared methods in the log once, a while after startup.
    private float _overlapCheckAt = 15f;
    private static void LogSharedMethods()
    {
        try
        {
            List<string> shared = new List<string>();
            foreach (MethodBase m in Harmony.GetAllPatchedMethods())
            {
                Patches info = Harmony.GetPatchInfo(m);
                // Only methods this mod patches are of interest; any other owner on them is
                // reported.
                if (info == null || !info.Owners.Contains(PluginGuid)) continue;
                List<string> others = new List<string>();
                foreach (string owner in info.Owners)
                    if (owner != PluginGuid && !string.IsNullOrEmpty(owner)) others.Add(owner);
                if (others.Count > 0)
                    shared.Add((m.DeclaringType != null ? m.DeclaringType.Name + "." : "") + m.Name
                               + " (also: " + string.Join(", ", others) + ")");
            }
            if (shared.Count == 0)
                Log.LogInfo("Conflict check: no other mod patches the same game methods as RainbowPotions.");
            else
                Log.LogWarning("Conflict check: game methods also patched by other mods: " + string.Join("; ", shared));
        }
        catch (Exception e)
        {
            // A failed check is only logged at debug level; startup is not affected.
            Log.LogDebug("Conflict check failed: " + e.Message);
        }
    }

    private static float _saveAt = -1f;

    private void Start()
    {
        Compat.Init(_harmony);
        UpgradeFx.Hook();
    }

    // The config is saved a little while after the last change.
    private void Update()
    {
        HostMarkerTick();
        PotionScanner.Tick();
        AuraTinter.Tick();
        try
        {
            // ResetRun is called on every frame while the menu level is loaded, not once, and any
            // exception is swallowed.
            if (RunManager.instance != null && RunManager.instance.levelCurrent != null && SemiFunc.MenuLevel())
                Compat.ResetRun(); // real main menu: new run starts clean
        }
        catch { }
        // This runs once, about 15 s of real time after startup; setting the field to -1 stops it
        // from running again.
        if (_overlapCheckAt > 0f && Time.realtimeSinceStartup > _overlapCheckAt)
        {
            _overlapCheckAt = -1f;
            LogSharedMethods();
        }

        PotionRuntime.Tick();
        RainbowSet.Tick();
        // Every SaveSoon pushes the save back, so a burst of edits is written once, more than 1 s
        // after the last one.
        if (_saveAt > 0f && Time.unscaledTime - _saveAt > 1f) SaveConfig();
    }

    /// <summary>
    /// Unscaled time keeps the pending save moving while the game is paused.
    /// </summary>
    internal static void SaveSoon() => _saveAt = Time.unscaledTime;

    internal static void SaveConfig()
    {
        // The pending save is cleared before saving, so a failing save is not retried on every
        // frame.
        _saveAt = -1f;
        try { Instance.Config.Save(); } catch (Exception e) { Log.LogDebug("Config save failed: " + e.Message); }
    }

    internal static void ResetAll()
    {
        foreach (ConfigDefinition def in Instance.Config.Keys)
        {
            // Entries are matched by key name only, so any entry named "Menu Key" in any section
            // keeps its value. Nothing is written until SaveConfig.
            if (def.Key == MenuKey.Definition.Key) continue;
            ConfigEntryBase entry = Instance.Config[def];
            entry.BoxedValue = entry.DefaultValue;
        }
    }

    /// <summary>
    /// Marks every room this host hosts with our custom property (so joining clients
    /// can tell whether the host runs the mod). It is re-verified every couple of
    /// seconds and re-stamped when it does not hold this client's actor number.
    /// </summary>
    private void HostMarkerTick()
    {
        // Unscaled time keeps the 2 s check running while time scale is 0.
        _roomTimer -= Time.unscaledDeltaTime;
        if (_roomTimer > 0f) return;
        _roomTimer = 2f;

        try
        {
            // Only the master client stamps the room, so after host migration a new master with
            // the mod re-stamps it within 2 s.
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || PhotonNetwork.CurrentRoom == null) return;
            int me = PhotonNetwork.LocalPlayer.ActorNumber;
            // When the room already holds our number, nothing is sent, so there is no property
            // update every 2 s.
            if (PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RoomKey, out object v) && v is int i && i == me) return;

            Hashtable props = new Hashtable();
            // The actor number is stored rather than a flag, so a stamp left by an earlier host
            // stops matching once the master changes.
            props.Add(RoomKey, me);
            PhotonNetwork.CurrentRoom.SetCustomProperties(props);
        }
        catch (Exception e)
        {
            Log.LogDebug("Room marker failed: " + e.Message);
        }
    }

    /// <summary>
    /// True outside multiplayer, or when the room is marked by its current host as
    /// running RainbowPotions. Anything else -> inert.
    /// </summary>
    internal static bool FeatureActive
    {
        get
        {
            try
            {
                // Singleplayer, or no GameManager yet, always counts as active.
                if (GameManager.instance == null || !SemiFunc.IsMultiplayer()) return true;
                if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null || PhotonNetwork.MasterClient == null) return false;
                // After migration to a master without the mod, the old stamp stays but no longer
                // matches, so the mod stays inert.
                return PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RoomKey, out object v)
                       && v is int a && a == PhotonNetwork.MasterClient.ActorNumber;
            }
            catch { return false; }
        }
    }

    /// <summary>
    /// Type index for a specific potion object, keyed by its ViewID, else its instance id.
    /// </summary>
    internal static int TypeIndexOf(GameObject potion)
    {
        int key = 0;
        PhotonView pv = potion.GetComponent<PhotonView>();
        if (pv != null) key = pv.ViewID;
        // An unassigned view has ViewID 0. Instance ids differ per client, so only networked
        // potions get the same type everywhere.
        if (key <= 0) key = potion.GetInstanceID();
        return PotionTypes.IndexFor(key);
    }

    /// <summary>
    /// Grants the potion's upgrade to one player through the matching game RPC.
    /// </summary>
    internal static void GiveUpgrade(PlayerAvatar player, int typeIndex, int amount)
    {
        if (player == null || PunManager.instance == null) return;
        // typeIndex is not range-checked here and must lie within 0..12 to index RpcNames.
        Compat.Grant(player, RpcNames[typeIndex], amount);
    }
}

/// <summary>Marks a potion the host spawned as an extra (wizard potions are never marked).</summary>
internal class OurPotion : MonoBehaviour { }

/// <summary>
/// Spawns and removes extra potions while a map is running, keeping the
/// "Potions per map" setting true at all times. Multiplayer: host only.
/// </summary>
internal static class PotionRuntime
{
    private static bool _baselineSet;
    private static bool _lastEverywhere;
    private static int _lastCount;
    private static float _changedAt = -1f;

    private static bool InLevel()
    {
        return SemiFunc.RunIsLevel() && LevelGenerator.Instance != null && LevelGenerator.Instance.Generated;
    }

    internal static void Tick()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !InLevel())
        {
            // This also runs whenever the level ends or host status is lost, so the next level
            // starts from a fresh baseline.
            _baselineSet = false;
            return;
        }

        // Reconcile shortly after a change (debounced so a brief toggle flicker
        // does not do anything).
        bool everywhere = Plugin.SpawnEverywhere.Value;
        int wanted = Plugin.PotionsPerMap.Value;

        if (!_baselineSet)
        {
            // The first tick in a level only records the settings, so entering a level never
            // changes the game's own spawn.
            _baselineSet = true;
            _lastEverywhere = everywhere;
            _lastCount = wanted;
            _changedAt = -1f;
            return;
        }

        if (everywhere != _lastEverywhere || wanted != _lastCount)
        {
            _lastEverywhere = everywhere;
            _lastCount = wanted;
            // Each further change restarts the wait. For example, edits at 10.0 s and 10.3 s
            // reconcile once, after 10.8 s.
            _changedAt = Time.unscaledTime;
        }

        if (_changedAt > 0f && Time.unscaledTime - _changedAt > 0.5f)
        {
            _changedAt = -1f;
            try { Reconcile(); }
            catch (Exception e) { Plugin.Log.LogWarning("Could not update potions: " + e.Message); }
        }
    }

    /// <summary>All active potions in the scene, ours and the game's.</summary>
    private static List<ValuableSmallPotion> CurrentPotions()
    {
        List<ValuableSmallPotion> list = new List<ValuableSmallPotion>();
        foreach (ValuableSmallPotion p in UnityEngine.Object.FindObjectsByType<ValuableSmallPotion>(FindObjectsSortMode.None))
        {
            // Inactive potions are ignored, so they count neither toward the target nor for
            // removal.
            if (p != null && p.gameObject.activeInHierarchy) list.Add(p);
        }
        return list;
    }

    /// <summary>
    /// Brings the potion count on the map in line with the settings by removing
    /// extra potions or spawning more in free spots.
    /// </summary>
    private static void Reconcile()
    {
        List<ValuableSmallPotion> all = CurrentPotions();

        if (!Plugin.SpawnEverywhere.Value)
        {
            // Only extras are cleaned up here; the game decides where its own
            // (wizard map only) potions go.
            int removed = 0;
            // Potions without OurPotion stay even if they exceed the per-map number.
            foreach (ValuableSmallPotion p in all)
                if (p.GetComponent<OurPotion>() != null && Remove(p)) removed++;
            Plugin.Log.LogInfo($"Potions on every map turned off: removed {removed} added potion(s).");
            return;
        }

        int target = Plugin.PotionsPerMap.Value;

        // The count includes the game's own potions, so the target is a total for the map.
        int count = all.Count;
        if (count > target)
        {
            // Remove the extra ones first: our added potions, then the rest.
            all.Sort((a, b) => (b.GetComponent<OurPotion>() != null).CompareTo(a.GetComponent<OurPotion>() != null));
            int removed = 0;
            foreach (ValuableSmallPotion p in all)
            {
                // Held potions are skipped, so the map can stay above target until a later change.
                if (count - removed <= target) break;
                if (Remove(p)) removed++;
            }
            Plugin.Log.LogInfo($"Potions per map set to {target}: removed {removed}.");
        }
        else if (count < target)
        {
            // The result can be less than asked when free spots run out.
            int spawned = SpawnMore(target - count);
            Plugin.Log.LogInfo($"Potions per map set to {target}: spawned {spawned} (wanted {target - count}).");
        }
    }

    private static bool IsHeld(ValuableSmallPotion p)
    {
        PhysGrabObject obj = p.GetComponent<PhysGrabObject>();
        return obj != null && obj.grabbed;
    }

    private static bool Remove(ValuableSmallPotion p)
    {
        if (p == null || IsHeld(p)) return false;
        // In multiplayer PhotonNetwork.Destroy removes the object on every client.
        if (SemiFunc.IsMultiplayer())
            PhotonNetwork.Destroy(p.gameObject);
        else
            UnityEngine.Object.Destroy(p.gameObject);
        return true;
    }

    /// <summary>Spawns extra potions on free tiny and small valuable spots.</summary>
    private static int SpawnMore(int wanted)
    {
        PrefabRef potionRef = SpawnSetupPatch.FindPotionRef();
        if (potionRef == null) return 0;

        List<ValuableVolume> spots = new List<ValuableVolume>();
        int mask = SemiFunc.LayerMaskGetPhysGrabObject();
        foreach (ValuableVolume v in UnityEngine.Object.FindObjectsByType<ValuableVolume>(FindObjectsSortMode.None))
        {
            if (v == null || !v.isActiveAndEnabled) continue;
            if (v.VolumeType != ValuableVolume.Type.Tiny && v.VolumeType != ValuableVolume.Type.Small) continue;
            // Any grabbable object overlapping the spot makes it count as occupied.
            if (v.OverlapBoxCheck(mask).Length != 0) continue; // spot already has something in it
            spots.Add(v);
        }

        // Shuffle so potions do not always pile up in the first spots found.
        for (int i = spots.Count - 1; i > 0; i--)
        {
            // The int overload of Range excludes its maximum, so j covers 0..i, which gives an
            // unbiased Fisher–Yates shuffle.
            int j = UnityEngine.Random.Range(0, i + 1);
            ValuableVolume tmp = spots[i];
            spots[i] = spots[j];
            spots[j] = tmp;
        }

        int spawned = 0;
        foreach (ValuableVolume spot in spots)
        {
            if (spawned >= wanted) break;
            // A room object stays in the room if the host leaves; it needs the prefab's resource
            // path.
            GameObject obj = SemiFunc.IsMultiplayer()
                ? PhotonNetwork.InstantiateRoomObject(potionRef.ResourcePath, spot.transform.position, spot.transform.rotation)
                : UnityEngine.Object.Instantiate(potionRef.Prefab, spot.transform.position, spot.transform.rotation);
            if (obj == null) continue;

            ValuableObject val = obj.GetComponent<ValuableObject>();
            if (val != null) val.DollarValueSetLogic();
            // Only the host adds this marker; later reconciles use it to remove added potions
            // first.
            obj.AddComponent<OurPotion>();
            spawned++;
        }
        return spawned;
    }
}
