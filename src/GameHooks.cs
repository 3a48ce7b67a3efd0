using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace RainbowPotions
{
    internal static class Compat
    {
        private static MethodInfo _lwUpgrade;
        private static bool _lwSearched;
        private static FieldInfo _dictOfDicts;

        // Runs once at load. Hooks into the upgrade mods that are installed.
        internal static void Init(Harmony harmony)
        {
            _dictOfDicts = AccessTools.Field(typeof(StatsManager), "dictionaryOfDictionaries");

            // Sharing mods give late joiners their team's HIGHEST level of each
            // PLAYER upgrade (the "playerUpgrade" + stat name dictionaries). We let
            // them build those levels, then write back each shared VALUE minus what
            // potions gave that player (`Ledger`), so potion upgrades are not copied.
            try
            {
                Type sups = AccessTools.TypeByName("SharedUpgradesPlus.Services.SnapshotService");
                MethodInfo teamMax = sups != null
                    ? AccessTools.Method(sups, "SnapshotTeamMaxLevels")
                    : null;
                if (teamMax != null)
                {
                    // It runs as a postfix, so it sees and rewrites the levels after the sharing
                    // mod has built them.
                    harmony.Patch(teamMax, postfix: new HarmonyMethod(typeof(Compat), nameof(CalsatroTeamMaxPostfix)));
                    Plugin.Log.LogInfo("SharedUpgradesPlus found: potion upgrades are left out of its late-join team levels.");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("SharedUpgradesPlus compat failed: " + ex.Message);
            }

            // LobbyWarden ships its own upgrade call that can keep an upgrade
            // private to the player who gets it.
            if (FindLobbyWarden() != null)
            {
                Plugin.Log.LogInfo("LobbyWarden found: potion upgrades are given as private upgrades (never shared by Team upgrades).");
            }
        }

        private static MethodInfo FindLobbyWarden()
        {
            // The search runs once. A miss stays cached as null, so later grants do not repeat the
            // type lookup.
            if (_lwSearched) return _lwUpgrade;

            _lwSearched = true;
            try
            {
                Type t = AccessTools.TypeByName("LobbyWarden.Extras");
                if (t != null)
                {
                    _lwUpgrade = AccessTools.Method(t, "Upgrade",
                        new Type[] { typeof(PlayerAvatar), typeof(string), typeof(int), typeof(bool) });
                }
            }
            catch
            {
                _lwUpgrade = null;
            }

            return _lwUpgrade;
        }

        // Gives a potion upgrade to one player: as a private LobbyWarden upgrade
        // when that mod is present, otherwise through the game's own upgrade
        // command. The amount is recorded so sharing mods can leave it out.
        internal static void Grant(PlayerAvatar player, string upgradeName, int amount)
        {
            string sid = SemiFunc.PlayerGetSteamID(player);
            // A player without a Steam ID gets nothing, and nothing is recorded for them.
            if (string.IsNullOrEmpty(sid)) return;

            // The amount is recorded before any grant path runs, so the ledger holds it whichever
            // route delivers the upgrade.
            Record(sid, upgradeName, amount);

            MethodInfo warden = FindLobbyWarden();
            if (warden != null)
            {
                try
                {
                    object result = warden.Invoke(null, new object[] { player, upgradeName, amount, true });
                    // Only a returned true counts as done. False, a non-bool or an exception falls
                    // through to the game's command.
                    if (result is true) return;
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("LobbyWarden upgrade failed, using the game's own command: " + ex.Message);
                }
            }

            if (SemiFunc.IsMultiplayer())
            {
                PhotonView pv = PunManager.instance != null ? PunManager.instance.GetComponent<PhotonView>() : null;
                if (pv == null)
                {
                    Plugin.Log.LogWarning("PunManager has no PhotonView, cannot send upgrade.");
                    return;
                }
                // RpcTarget.All makes every client, this one included, apply the upgrade for this
                // Steam ID.
                pv.RPC("TesterUpgradeCommandRPC", RpcTarget.All, sid, upgradeName, amount);
            }
            else if (PunManager.instance != null)
            {
                // In singleplayer the command is called directly, with no network message.
                PunManager.instance.TesterUpgradeCommandRPC(sid, upgradeName, amount);
            }
        }

        private static void Record(string steamId, string name, int amount)
        {
            Dictionary<string, int> mine;
            if (!Ledger.TryGetValue(steamId, out mine))
            {
                mine = new Dictionary<string, int>();
                Ledger[steamId] = mine;
            }
            mine.TryGetValue(name, out int have);
            mine[name] = have + amount;
        }

        private static int Ledgered(string steamId, string name)
        {
            return Ledger.TryGetValue(steamId, out Dictionary<string, int> mine)
                   && mine.TryGetValue(name, out int v) ? v : 0;
        }

        internal static void ResetRun()
        {
            // Without this, levels granted in an earlier run would still be subtracted from the
            // next run's shared levels.
            Ledger.Clear();
        }

        // Only the player upgrade records are rewritten (key "playerUpgrade" + stat name).
        // When any players are known, only those still in the game count for the max.
        private static void CalsatroTeamMaxPostfix(Dictionary<string, int> __result, string excludeSteamID)
        {
            try
            {
                // An empty ledger means potions gave nothing this run, so the sharing mod's levels
                // are left as they are.
                if (__result == null || Ledger.Count == 0 || StatsManager.instance == null || _dictOfDicts == null) return;
                Dictionary<string, Dictionary<string, int>> shared =
                    _dictOfDicts.GetValue(StatsManager.instance) as Dictionary<string, Dictionary<string, int>>;
                if (shared == null) return;

                HashSet<string> alive = new HashSet<string>();
                foreach (PlayerAvatar p in SemiFunc.PlayerGetAll())
                {
                    string sid = p != null ? SemiFunc.PlayerGetSteamID(p) : null;
                    if (!string.IsNullOrEmpty(sid)) alive.Add(sid);
                }

                // The keys are copied first because __result is written inside this loop.
                foreach (string key in new List<string>(__result.Keys))
                {
                    if (!key.StartsWith("playerUpgrade") || !shared.TryGetValue(key, out Dictionary<string, int> record)) continue;
                    string upgradeName = key.Substring("playerUpgrade".Length);
                    int best = 0;
                    foreach (KeyValuePair<string, int> levels in record)
                    {
                        if (levels.Key == excludeSteamID) continue;
                        // An empty alive set means no players could be listed, so every record
                        // counts.
                        if (alive.Count > 0 && !alive.Contains(levels.Key)) continue;
                        // Each listed player's level counts minus what potions gave them. For
                        // example, level 5 with 3 from potions counts as 2, so a teammate at plain
                        // level 4 sets the team value to 4. Best starts at 0, so a difference
                        // below zero never lowers the result.
                        best = Math.Max(best, levels.Value - Ledgered(levels.Key, upgradeName));
                    }
                    // Every player upgrade key in the result is overwritten, and it becomes 0 when
                    // all records were skipped.
                    __result[key] = best;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("SharedUpgradesPlus team levels: " + ex.Message);
            }
        }
        private static readonly Dictionary<string, Dictionary<string, int>> Ledger
            = new Dictionary<string, Dictionary<string, int>>();
    }

    // Input.GetKeyDown throws when the legacy input manager is disabled. We try
    // legacy once and fall back to the New Input System for the keys we use.
    internal static class InputCompat
    {
        private static bool _legacyBroken;

        public static bool GetKeyDown(KeyCode key)
        {
            // KeyCode.None never reads as pressed and skips both input paths.
            if (key == KeyCode.None) return false;

            if (!_legacyBroken)
            {
                try
                {
                    return Input.GetKeyDown(key);
                }
                catch (InvalidOperationException)
                {
                    // After the first InvalidOperationException, legacy input is never tried again
                    // for the rest of the session.
                    _legacyBroken = true;
                }
            }

            return NewInputGetKeyDown(key);
        }

        private static bool _newInitTried;
        private static PropertyInfo _keyboardCurrent;
        private static PropertyInfo _keyboardIndexer;
        private static Type _keyEnum;

        // All of this goes through reflection so the mod still loads when the New
        // Input System package is absent — in that case the user presumably has legacy
        // working and never reaches the fallback.
        private static bool NewInputGetKeyDown(KeyCode key)
        {
            try
            {
                if (!_newInitTried)
                {
                    // The flag is set before the lookup, so a missing package logs its error only
                    // once. Later calls return false at the null check below.
                    _newInitTried = true;
                    Type keyboard = Type.GetType("UnityEngine.InputSystem.Keyboard, Unity.InputSystem");
                    _keyEnum = Type.GetType("UnityEngine.InputSystem.Key, Unity.InputSystem");
                    if (keyboard == null || _keyEnum == null)
                    {
                        Plugin.Log.LogError("New Input System not found - the menu key cannot be detected.");
                        return false;
                    }
                    _keyboardCurrent = keyboard.GetProperty("current", BindingFlags.Public | BindingFlags.Static);
                    _keyboardIndexer = keyboard.GetProperty("Item", new[] { _keyEnum });
                }

                if (_keyboardCurrent == null || _keyboardIndexer == null) return false;
                object kb = _keyboardCurrent.GetValue(null);
                if (kb == null) return false;

                // Legacy KeyCode names differ from the new system's Key names for the
                // digit and numpad keys and a few others, everything else reads the same.
                string name = key.ToString();
                string newName;
                switch (key)
                {
                    case KeyCode.KeypadEnter: newName = "NumpadEnter"; break;
                    case KeyCode.Return: newName = "Enter"; break;
                    case KeyCode.RightControl: newName = "RightCtrl"; break;
                    case KeyCode.LeftControl: newName = "LeftCtrl"; break;
                    default:
                        // For example, Alpha1 becomes Digit1 and Keypad5 becomes Numpad5. Any
                        // other name passes unchanged and is rejected below if the new enum lacks
                        // it.
                        newName = name.StartsWith("Alpha") ? "Digit" + name.Substring(5)
                                : name.StartsWith("Keypad") ? "Numpad" + name.Substring(6)
                                : name;
                        break;
                }

                // Enum.Parse throws on an unknown name, and this check returns false instead.
                if (!Enum.IsDefined(_keyEnum, newName)) return false;

                object keyControl = _keyboardIndexer.GetValue(kb, new object[] { Enum.Parse(_keyEnum, newName) });
                if (keyControl == null) return false;

                // .wasPressedThisFrame is a property on the InputControl base class
                PropertyInfo pressed = keyControl.GetType().GetProperty("wasPressedThisFrame");
                return pressed != null && (bool)pressed.GetValue(keyControl);
            }
            catch
            {
                return false;
            }
        }
    }

    // For the short window after a potion shatters, so a heal cloud that lands a
    // frame or two later can be matched to the colour the potion had.
    internal static class BreakRecords
    {
        public static readonly List<BreakRecord> All = new List<BreakRecord>();

        public static void Add(Vector3 pos, Color color, bool rainbow)
        {
            // Records older than 15 s are dropped on every add. A FindNear maxAge above 15 s
            // therefore cannot rely on older records still being present.
            All.RemoveAll(r => Time.time - r.Time > 15f);

            All.Add(new BreakRecord { Position = pos, Color = color, Time = Time.time, Rainbow = rainbow });
        }

        public static bool FindNear(Vector3 pos, float maxDistance, float maxAge, out BreakRecord found)
        {
            found = default(BreakRecord);
            float best = float.MaxValue;
            bool any = false;

            foreach (BreakRecord r in All)
            {
                if (Time.time - r.Time > maxAge) continue;
                float d = Vector3.Distance(r.Position, pos);
                // Only a strictly closer record replaces the current one, so on equal distance the
                // earlier record wins. The method returns false when no record is within both the
                // distance and the age limit.
                if (d > maxDistance || d >= best) continue;
                best = d;
                found = r;
                any = true;
            }

            return any;
        }
    }

    // Turns tiny and small valuable slots into potions, up to PotionsPerMap per
    // level. Potion slots beyond that cap get a random other tiny valuable of
    // the level instead.
    internal static class SpawnSetupPatch
    {
        internal static PrefabRef PotionRef;
        internal static int PotionCount;
        // replacements for potion spawn slots over the cap
        internal static readonly List<PrefabRef> Fillers = new List<PrefabRef>();
        private static bool _searched;
        private static int _levelKey;

        private static bool IsPotion(PrefabRef r)
        {
            return r != null && PotionRef != null && r.ResourcePath == PotionRef.ResourcePath;
        }

        // redone for every generated level: resets the potion counter and collects
        // the level's tiny valuables as fillers
        internal static void EnsureLevel()
        {
            // The generator's instance id stands for the level, and a new id resets the count and
            // fillers. With no generator the key is 0, which equals the starting value, so nothing
            // resets until a generator exists.
            int key = LevelGenerator.Instance != null ? LevelGenerator.Instance.GetInstanceID() : 0;
            if (key == _levelKey) return;

            _levelKey = key;
            PotionCount = 0;
            Fillers.Clear();

            try
            {
                Level lvl = LevelGenerator.Instance != null ? LevelGenerator.Instance.Level : null;
                if (lvl == null || lvl.ValuablePresets == null) return;
                // Without the potion prefab the fillers stay empty.
                if (FindPotionRef() == null) return;

                foreach (LevelValuables lv in lvl.ValuablePresets)
                {
                    if (lv == null || lv.tiny == null) continue;
                    foreach (PrefabRef r in lv.tiny)
                    {
                        if (r != null && r.IsValid() && !IsPotion(r)) Fillers.Add(r);
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not prepare potions for this map: " + ex.Message);
            }
        }

        internal static bool Matches(PrefabRef r)
        {
            return IsPotion(r);
        }

        internal static PrefabRef FindPotionRef()
        {
            if (PotionRef != null) return PotionRef;
            // While RunManager is missing the search is retried on later calls. Once it has run, a
            // failed search is not repeated.
            if (_searched || RunManager.instance == null) return null;
            _searched = true;

            foreach (Level level in RunManager.instance.levels)
            {
                if (level == null || level.ValuablePresets == null) continue;
                foreach (LevelValuables lv in level.ValuablePresets)
                {
                    if (lv == null) continue;
                    List<PrefabRef> all = new List<PrefabRef>();
                    foreach (List<PrefabRef> list in new[] { lv.tiny, lv.small, lv.medium, lv.big, lv.wide, lv.tall, lv.veryTall })
                    {
                        if (list != null) all.AddRange(list);
                    }

                    foreach (PrefabRef r in all)
                    {
                        if (r == null || !r.IsValid()) continue;
                        // A prefab needs both a name containing "potion" and a ValuableSmallPotion
                        // component. The first match across all levels and sizes wins.
                        if (r.PrefabName == null || r.PrefabName.IndexOf("potion", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        GameObject prefab = r.Prefab;
                        if (prefab == null || prefab.GetComponent<ValuableSmallPotion>() == null) continue;

                        PotionRef = r;
                        Plugin.Log.LogInfo("Found the small potion prefab: " + r.ResourcePath);
                        return PotionRef;
                    }
                }
            }

            Plugin.Log.LogWarning("Could not find the small potion prefab; potions will only spawn on maps that already have them.");
            return null;
        }
    }

    [HarmonyPatch(typeof(ValuableDirector), "SpawnValuable")]
    internal static class SpawnPotionPatch
    {
        // the prefix sets __state when it turned a slot into a potion, and the
        // postfix marks that spawned potion as ours
        private static void Prefix(ref PrefabRef _valuable, ValuableVolume _volume, out bool __state)
        {
            __state = false;
            try
            {
                if (!Plugin.SpawnEverywhere.Value || _valuable == null || _volume == null) return;
                SpawnSetupPatch.EnsureLevel();
                if (SpawnSetupPatch.PotionRef == null) return;

                int max = Plugin.PotionsPerMap.Value;

                // Potions the game picked itself also use up the cap, but __state stays false for
                // them, so they are not marked as ours.
                if (SpawnSetupPatch.Matches(_valuable))
                {
                    // a potion that would pass the cap is swapped for a random
                    // tiny valuable of the level
                    if (SpawnSetupPatch.PotionCount < max)
                    {
                        SpawnSetupPatch.PotionCount++;
                    }
                    else if (SpawnSetupPatch.Fillers.Count > 0)
                    {
                        // With no fillers, a potion over the cap spawns as chosen and is not
                        // counted.
                        _valuable = SpawnSetupPatch.Fillers[UnityEngine.Random.Range(0, SpawnSetupPatch.Fillers.Count)];
                    }
                    return;
                }

                ValuableVolume.Type t = _volume.VolumeType;
                // Only Tiny and Small volumes are converted. For example, with PotionsPerMap 3,
                // conversion stops once three potions of any origin have been counted.
                if (SpawnSetupPatch.PotionCount < max && (t == ValuableVolume.Type.Tiny || t == ValuableVolume.Type.Small))
                {
                    _valuable = SpawnSetupPatch.PotionRef;
                    SpawnSetupPatch.PotionCount++;
                    __state = true;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Potion spawn check failed: " + ex.Message);
            }
        }

        private static void Postfix(ValuableObject __result, bool __state)
        {
            if (__state && __result != null && __result.GetComponent<OurPotion>() == null)
                __result.gameObject.AddComponent<OurPotion>();
        }
    }

    // Gives every small potion in the scene the potion visual, checked four
    // times a second.
    internal static class PotionScanner
    {
        private static float _at;

        public static void Tick()
        {
            if (Time.unscaledTime < _at) return;
            // Unscaled time keeps the scan running while the time scale is 0.
            _at = Time.unscaledTime + 0.25f;

            foreach (ValuableSmallPotion p in UnityEngine.Object.FindObjectsByType<ValuableSmallPotion>(FindObjectsSortMode.None))
            {
                if (p == null || p.GetComponent<PotionVisual>() != null) continue;
                p.gameObject.AddComponent<PotionVisual>();
            }
        }
    }

    // Runs every time a small potion shatters: upgrades the hit player and sizes
    // the heal pool.
    [HarmonyPatch(typeof(ValuableSmallPotion), "PotionBreak")]
    internal static class PotionBreakPatch
    {
        private static readonly FieldInfo IsDisabled =
            AccessTools.Field(typeof(PlayerAvatar), "isDisabled");
        private static readonly FieldInfo MaxHealthField =
            AccessTools.Field(typeof(PlayerHealth), "maxHealth");
        // the last player who grabbed a held potion
        private static readonly FieldInfo LastGrabbing =
            AccessTools.Field(typeof(PhysGrabObject), "lastPlayerGrabbing");
        private static readonly FieldInfo AvatarScript =
            AccessTools.Field(typeof(PlayerController), "playerAvatarScript");

        private static int MaxHealth(PlayerAvatar p)
        {
            // The fallback is 100 when the field is missing or its value cannot be read as an int.
            try { return (int)MaxHealthField.GetValue(p.playerHealth); }
            catch { return 100; }
        }

        private static bool Disabled(PlayerAvatar p)
        {
            try { return IsDisabled != null && (bool)IsDisabled.GetValue(p); }
            catch { return false; }
        }

        private static void Prefix(ValuableSmallPotion __instance)
        {
            if (__instance == null) return;

            GameObject go = __instance.gameObject;
            int idx = Plugin.TypeIndexOf(go);
            Vector3 pos = __instance.transform.position;
            bool rainbow = RainbowSet.IsRainbow(go);

            // Tinting and break records run on every client. The upgrade and the heal pool are
            // decided below only by the host or in singleplayer.
            if (Plugin.FeatureActive)
            {
                BreakRecords.Add(pos, PotionTypes.ColorOf(idx), rainbow);

                if (rainbow)
                {
                    // stop re-tinting the potion and let its break particles cycle
                    // through the rainbow
                    PotionVisual vis = go.GetComponent<PotionVisual>();
                    if (vis != null) vis.ReleaseTint();

                    if (__instance.breakParticles != null)
                    {
                        foreach (ParticleSystem ps in __instance.breakParticles)
                        {
                            if (ps != null) RainbowCycler.Attach(ps.gameObject, 6f);
                        }
                    }
                }
            }

            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;

            if (rainbow) RainbowSet.MarkBroken(go);

            PlayerAvatar target = FindTarget(__instance, pos);
            // This is set in the prefix, so the value is already in place before the original
            // PotionBreak runs. With healing disabled the pool is 0.
            __instance.healthPool = Plugin.HealEnabled.Value ? HealPool(__instance, pos, target) : 0;

            if (target == null)
            {
                Plugin.Log.LogInfo($"{(rainbow ? "Rainbow potion" : $"Potion '{PotionTypes.All[idx].Name}'")} broke, nobody hit: no upgrade. Heal pool {__instance.healthPool}.");
                return;
            }

            int amount = Plugin.UpgradeAmount.Value;

            if (rainbow)
            {
                // The count is clamped to 1..PotionTypes.Count, and drawing without replacement
                // makes every upgrade a different type. For example, RainbowUpgrades 10 with 6
                // types gives each type once.
                int count = Mathf.Clamp(Plugin.RainbowUpgrades.Value, 1, PotionTypes.Count);
                List<int> pool = new List<int>();
                for (int i = 0; i < PotionTypes.Count; i++) pool.Add(i);
                List<string> names = new List<string>();
                for (int i = 0; i < count; i++)
                {
                    int pick = UnityEngine.Random.Range(0, pool.Count);
                    int chosen = pool[pick];
                    pool.RemoveAt(pick);
                    Plugin.GiveUpgrade(target, chosen, amount);
                    names.Add(PotionTypes.All[chosen].Name);
                }
                UpgradeFx.Announce(target, -1, count);
                Plugin.Log.LogInfo($"Rainbow potion broke on {SemiFunc.PlayerGetSteamID(target)}: +{amount} {string.Join(", ", names)}. Heal pool {__instance.healthPool}.");
            }
            else
            {
                Plugin.GiveUpgrade(target, idx, amount);
                UpgradeFx.Announce(target, idx, 1);
                Plugin.Log.LogInfo($"Potion '{PotionTypes.All[idx].Name}' broke on {SemiFunc.PlayerGetSteamID(target)}: +{amount}. Heal pool {__instance.healthPool}.");
            }
        }

        // Looks for the closest standing player within AffectRadius of the broken
        // glass (player colliders first, a body capsule above the feet as fallback).
        // Nobody hit -> the standing player still holding the potion, if any.
        private static PlayerAvatar FindTarget(ValuableSmallPotion potion, Vector3 pos)
        {
            float radius = Plugin.AffectRadius.Value;
            PlayerAvatar best = null;
            float bestDist = float.MaxValue;

            // The physics-grab layer is included so a tumbling player's body can be found through
            // PlayerTumble in AvatarOf.
            int mask = LayerMask.GetMask("Player") | SemiFunc.LayerMaskGetPhysGrabObject();
            foreach (Collider c in Physics.OverlapSphere(pos, radius, mask, QueryTriggerInteraction.Collide))
            {
                PlayerAvatar p = AvatarOf(c);
                if (p == null || Disabled(p)) continue;

                // Distance is measured to the collider's nearest point rather than the player's
                // origin.
                float d = Vector3.Distance(ClosestPoint(c, pos), pos);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = p;
                }
            }

            if (best != null) return best;

            // a body is mostly empty space around its torso: measure against a
            // capsule above the feet instead of the colliders
            foreach (PlayerAvatar p in SemiFunc.PlayerGetAll())
            {
                if (p == null || Disabled(p)) continue;

                // This is a 1.8 m segment upward from the feet, so a break at chest height
                // measures as distance 0.
                Vector3 top = p.transform.position + Vector3.up * 1.8f;
                float d = DistanceToSegment(pos, p.transform.position, top);
                if (d > radius || d >= bestDist) continue;

                bestDist = d;
                best = p;
            }

            if (best != null) return best;

            // nobody around the glass: a potion that breaks while held counts for
            // whoever holds it
            try
            {
                PhysGrabObject grab = potion.GetComponent<PhysGrabObject>();
                // The held-potion fallback applies only while the potion is still grabbed at the
                // moment of breaking.
                if (grab != null && grab.grabbed && LastGrabbing != null)
                {
                    PlayerAvatar holder = LastGrabbing.GetValue(grab) as PlayerAvatar;
                    if (holder != null && !Disabled(holder)) return holder;
                }
            }
            catch { }

            return null;
        }

        // Maps a collider to its player: a Player-tagged collider, or the body of
        // a tumbling player.
        private static PlayerAvatar AvatarOf(Collider c)
        {
            if (c == null) return null;

            if (c.CompareTag("Player"))
            {
                PlayerAvatar a = c.GetComponentInParent<PlayerAvatar>();
                if (a == null)
                {
                    PlayerController pc = c.GetComponentInParent<PlayerController>();
                    if (pc != null && AvatarScript != null) a = AvatarScript.GetValue(pc) as PlayerAvatar;
                }
                return a;
            }

            PlayerTumble tumble = c.GetComponentInParent<PlayerTumble>();
            return tumble != null ? tumble.playerAvatar : null;
        }

        // MeshCollider.ClosestPoint throws on non-convex meshes, so those use
        // their bounds instead.
        private static Vector3 ClosestPoint(Collider c, Vector3 pos)
        {
            try
            {
                MeshCollider mc = c as MeshCollider;
                if (mc != null && !mc.convex) return c.bounds.ClosestPoint(pos);
                return c.ClosestPoint(pos);
            }
            catch
            {
                return c.bounds.ClosestPoint(pos);
            }
        }

        private static float DistanceToSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            // t is clamped so the nearest point stays on the segment. The Max keeps the division
            // finite when both ends coincide.
            float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / Mathf.Max(0.0001f, ab.sqrMagnitude));
            return Vector3.Distance(p, a + ab * t);
        }

        // One HealPercent share of max health for every standing player within
        // the heal ring (plus a metre) of the glass, plus the hit player when
        // outside it. With nobody counted, a share of 100 health.
        private static int HealPool(ValuableSmallPotion potion, Vector3 pos, PlayerAvatar target)
        {
            float fraction = Plugin.HealPercent.Value / 100f;

            // the effect ring's visual size, converted to world units
            float effectRadius = 3f;
            try
            {
                SphereCollider col = potion.healAura != null ? potion.healAura.GetComponent<SphereCollider>() : null;
                // Only the x scale is used. For example, a radius of 0.5 at scale 8 gives 4 m, and
                // counting then reaches 5 m.
                if (col != null) effectRadius = col.radius * Mathf.Abs(potion.healAura.transform.lossyScale.x);
            }
            catch { }
            float radius = effectRadius + 1f;

            int total = 0;
            bool targetCounted = false;

            foreach (PlayerAvatar p in SemiFunc.PlayerGetAll())
            {
                if (p == null || Disabled(p)) continue;
                Vector3 pp = p.transform.position;
                if (DistanceToSegment(pos, pp, pp + Vector3.up * 1.8f) > radius) continue;
                // Each share is rounded up. At HealPercent 25, max health 100 gives 25 and 110
                // gives 28 (from 27.5).
                total += Mathf.CeilToInt(MaxHealth(p) * fraction);
                if (p == target) targetCounted = true;
            }

            // The hit player always adds a share, even outside the ring, for example a holder
            // found through the grab fallback.
            if (target != null && !targetCounted) total += Mathf.CeilToInt(MaxHealth(target) * fraction);

            // With nobody counted, HealPercent 25 gives a pool of 25.
            if (total <= 0) return Mathf.CeilToInt(100 * fraction);
            return total;
        }
    }

    // Marks a heal cloud that was already matched to a broken potion and extended.
    internal class OurAura : MonoBehaviour { }

    // Finds new heal clouds, matches them to a recent potion break nearby and
    // tints them in the potion's colour (or cycles a rainbow); on the host the
    // cloud is also extended to hand out its whole pool.
    internal static class AuraTinter
    {
        private struct Pending { public EnemyTickHealAura Aura; public float Since; }
        private static readonly List<Pending> Waiting = new List<Pending>();
        private static readonly HashSet<int> Seen = new HashSet<int>();
        private static float _scanAt;

        private static void Scan()
        {
            if (Time.unscaledTime < _scanAt) return;
            _scanAt = Time.unscaledTime + 0.1f;

            var alive = new HashSet<int>();
            foreach (EnemyTickHealAura aura in UnityEngine.Object.FindObjectsByType<EnemyTickHealAura>(FindObjectsSortMode.None))
            {
                if (aura == null) continue;

                int id = aura.GetInstanceID();
                alive.Add(id);
                // Add returns false for a cloud already handled, so each cloud is queued at most
                // once while it exists.
                if (!Seen.Add(id)) continue;
                // The cloud is marked seen even when the feature is off, so turning the feature on
                // later does not tint clouds that already exist.
                if (!Plugin.FeatureActive) continue; // nothing to look up without our tint record

                Waiting.Add(new Pending { Aura = aura, Since = Time.time });
            }

            // forget the ids of clouds that no longer exist
            Seen.RemoveWhere(id => !alive.Contains(id));
        }

        // Fields of the heal cloud that Extend adjusts; extending only runs on
        // the host or in singleplayer.
        private static readonly FieldInfo TotalDuration =
            AccessTools.Field(typeof(EnemyTickHealAura), "totalDuration");
        private static readonly FieldInfo DurationBonus =
            AccessTools.Field(typeof(EnemyTickHealAura), "durationBonusApplied");
        private static readonly FieldInfo HealDelay =
            AccessTools.Field(typeof(EnemyTickHealAura), "healDelay");

        // a heal tick every 0.2s and enough duration to hand out the whole pool
        // at 10 per tick, plus one second
        private static void Extend(EnemyTickHealAura aura)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            try
            {
                HealDelay?.SetValue(aura, 0.2f);
                // For example, a pool of 95 needs 10 ticks of 0.2 s plus 1 s, which is 3 s. The
                // duration is only ever lengthened, never shortened.
                float needed = Mathf.Ceil(aura.healthPool / 10f) * 0.2f + 1f;
                if (TotalDuration != null && needed > (float)TotalDuration.GetValue(aura)) TotalDuration.SetValue(aura, needed);
                DurationBonus?.SetValue(aura, true);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Heal cloud extend failed: " + ex.Message);
            }
        }

        public static void Tick()
        {
            Scan();

            for (int i = Waiting.Count - 1; i >= 0; i--)
            {
                var w = Waiting[i];
                // This iterates backwards so RemoveAt does not skip entries. A cloud still
                // unmatched 4 s of game time after it was found is dropped.
                if (w.Aura == null || Time.time - w.Since > 4f) { Waiting.RemoveAt(i); continue; }

                // The break must be within 2.5 m of the cloud and at most 10 s old.
                if (!BreakRecords.FindNear(w.Aura.transform.position, 2.5f, 10f, out BreakRecord rec))
                {
                    // keep waiting: the break record may arrive a little later
                    continue;
                }

                // OurAura marks a cloud that was already extended
                if (w.Aura.GetComponent<OurAura>() == null)
                {
                    // The marker goes on before Extend runs, so a cloud is never extended twice
                    // even if Extend fails.
                    w.Aura.gameObject.AddComponent<OurAura>();
                    Extend(w.Aura);
                }

                // Rainbow clouds cycle for 30 s, while others take the potion's colour once.
                if (rec.Rainbow) RainbowCycler.Attach(w.Aura.gameObject, 30f);
                else Retint.Hierarchy(w.Aura.gameObject, rec.Color, false);

                Waiting.RemoveAt(i);
            }
        }
    }

}
