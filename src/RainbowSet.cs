/*
 * Tracks which potions on the current level are rainbow. On the host, or in single player, Tick
 * runs the selection every half second and keeps the HostIds count at RainbowPerMap minus the
 * number of rainbow potions broken so far, capped by how many potions are active. Publish writes
 * the host's ids into a Photon room property. Other players read that property in IsRainbow, at
 * most once per frame. MarkBroken drops a potion from the set and lowers the quota for the rest of
 * the level.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace RainbowPotions {
    // Which potions on this map are rainbow. The host picks them; clients read the list from the room properties.
    internal static class RainbowSet {
        internal const string RoomKey = "RainbowPotions.Rainbow";
        private static readonly HashSet<int> HostIds = [];
        private static readonly HashSet<int> RoomIds = [];
        /// <summary>
        /// The frame number of the last room read, which lets each visual on that frame reuse one
        /// refresh.
        /// </summary>
        private static int _roomFrame = -1;

        private static float _tickAt;
        private static bool _inLevel;
        /// <summary>
        /// Broken rainbow potions on this level; it is reset only when Tick sees that no level is
        /// running.
        /// </summary>
        private static int _broken;

        // A broken rainbow potion counts against this map's rainbow quota.
        public static void MarkBroken(GameObject go)
        {
            // Counts only when the broken potion was in the host's set, so broken ordinary potions
            // do not lower the quota.
            if (go != null && HostIds.Remove(IdOf(go))) {
                _broken++;
                Publish();
            }
        }

        // Stable across clients: the Photon view id, falling back to the instance id.
        internal static int IdOf(GameObject go)
        {
            var pv = go.GetComponent<PhotonView>();
            // Uses the PhotonView id when it is positive, and otherwise falls back to the object's
            // instance id.
            return pv != null && pv.ViewID > 0 ? pv.ViewID : go.GetInstanceID();
        }

        /// <summary>
        /// Single player always acts as host, so it never reads the room.
        /// </summary>
        private static bool IAmHost() => !SemiFunc.IsMultiplayer() || PhotonNetwork.IsMasterClient;

        public static bool IsRainbow(GameObject go)
        {
            if (go == null) return false;
            int id = IdOf(go);
            if (IAmHost()) return HostIds.Contains(id);

            // Client: refresh from the room once per frame at most (one getter per visual otherwise).
            if (_roomFrame != Time.frameCount) {
                _roomFrame = Time.frameCount;
                // Cleared before reading, so a missing or malformed property leaves no potion
                // rainbow.
                RoomIds.Clear();
                try {
                    if (PhotonNetwork.CurrentRoom != null
                        && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RoomKey, out object? v)
                        && v is int[] ids)
                        foreach (int i in ids) RoomIds.Add(i);
                } catch { }
            }
            return RoomIds.Contains(id);
        }

        public static void Tick()
        {
            bool level = SemiFunc.RunIsLevel() && LevelGenerator.Instance != null && LevelGenerator.Instance.Generated;
            // Clients drop any host state, for example after the master role moves away from them.
            if (!IAmHost()) { HostIds.Clear(); return; }

            if (!level) {
                // On leaving a level, publishes an empty list once so clients stop showing
                // rainbows.
                if (_inLevel || HostIds.Count > 0) { HostIds.Clear(); Publish(); }
                _inLevel = false;
                _broken = 0;
                return;
            }
            _inLevel = true;
            if (Time.unscaledTime < _tickAt) return;
            // Unscaled time keeps the half-second pace even when the game's time scale changes.
            _tickAt = Time.unscaledTime + 0.5f;

            // Only active potions count.
            var all = new List<ValuableSmallPotion>();
            var alive = new HashSet<int>();
            foreach (ValuableSmallPotion p in Object.FindObjectsByType<ValuableSmallPotion>(FindObjectsSortMode.None))
                if (p != null && p.gameObject.activeInHierarchy) { all.Add(p); alive.Add(IdOf(p.gameObject)); }

            // Drops potions that were destroyed or deactivated; this does not count as broken.
            bool changed = HostIds.RemoveWhere(id => !alive.Contains(id)) > 0;

            // For example, with RainbowPerMap 3, one potion broken and 5 active potions, the
            // target is Clamp(2, 0, 5) = 2.
            int target = Mathf.Clamp(Plugin.RainbowPerMap.Value - _broken, 0, all.Count);

            if (HostIds.Count < target) {
                var cand = all.FindAll(p => !HostIds.Contains(IdOf(p.gameObject)));
                // A Fisher-Yates shuffle of the candidates; the integer Random.Range excludes i +
                // 1, so j runs from 0 to i.
                for (int i = cand.Count - 1; i > 0; i--) {
                    int j = Random.Range(0, i + 1);
                    ValuableSmallPotion t = cand[i]; cand[i] = cand[j]; cand[j] = t;
                }
                // Prefer one that is not in someone's hand, so the colour does not appear mid-grab.
                var free = cand.FindAll(p => Held(p) == 0);
                // Held potions go after free ones, so they are picked only when there are not
                // enough free potions.
                free.AddRange(cand.FindAll(p => Held(p) == 1));
                foreach (ValuableSmallPotion p in free) {
                    if (HostIds.Count >= target) break;
                    HostIds.Add(IdOf(p.gameObject));
                    changed = true;
                }
            } else if (HostIds.Count > target) {
                var ord = new List<int>(HostIds);
                // Removes extra ids in the set's enumeration order, which is not a random choice.
                for (int i = 0; i < ord.Count && HostIds.Count > target; i++) {
                    HostIds.Remove(ord[i]);
                    changed = true;
                }
            }

            if (changed) Publish();
        }

        private static int Held(ValuableSmallPotion p)
        {
            var grab = p.GetComponent<PhysGrabObject>();
            return grab != null && grab.grabbed ? 1 : 0;
        }

        private static void Publish()
        {
            // Multiplayer host only; the list goes into the room properties.
            try {
                // Needs a room and the master client role; single player keeps its set locally.
                if (SemiFunc.IsMultiplayer() && PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient && PhotonNetwork.CurrentRoom != null) {
                    var arr = new int[HostIds.Count];
                    HostIds.CopyTo(arr);
                    // The property is replaced with the full current list each time, so an empty
                    // array clears every rainbow on clients.
                    PhotonNetwork.CurrentRoom.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { RoomKey, arr } });
                }
            }
            catch (System.Exception e) { Plugin.Log.LogDebug("Rainbow list publish failed: " + e.Message); }
        }
    }
}
