/*
 * Announce runs on the machine that handles a break. It clears the player's material effect, sends
 * the player's view ID, type index and count to the other clients, and plays the flash locally.
 * Hook subscribes OnEvent to Photon events once. Receivers keep only this event code from the
 * current master client and replay it through Play, which reuses or adds the UpgradeFlash on the
 * player's object.
 */
using System;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RainbowPotions
{
    // The upgrade effect a player gets after breaking a potion: one flash per
    // upgrade in the potion's color. It is sent to everybody else too, with
    // the potion's color and upgrade count; only the host's events count.
    internal static class UpgradeFx
    {
        /// <summary>
        /// Custom Photon event code that receivers match on.
        /// </summary>
        private const byte EventCode = 147;

        /// <summary>
        /// Set only after a successful subscribe, so a failed Hook can be tried again.
        /// </summary>
        private static bool _hooked;

        internal static void Hook()
        {
            if (_hooked)
            {
                return;
            }
            try
            {
                PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
                _hooked = true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Upgrade effect hook failed: " + ex.Message);
            }
        }

        // Raises the event and plays the effect for this computer's player too.
        internal static void Announce(PlayerAvatar player, int typeIndex, int upgrades)
        {
            if (player == null)
            {
                return;
            }
            try
            {
                // Stop whatever material effect is playing on the player.
                player.playerHealth.MaterialEffectOverride(PlayerHealth.Effect.None);
            }
            catch
            {
            }

            PhotonView pv = player.GetComponent<PhotonView>();
            // View ID 0 is sent when the player has no PhotonView.
            int viewId = pv != null ? pv.ViewID : 0;
            if (SemiFunc.IsMultiplayer() && PhotonNetwork.InRoom)
            {
                try
                {
                    // Others excludes the sender, so the local effect is played directly
                    // afterwards; the event is sent reliably.
                    PhotonNetwork.RaiseEvent(EventCode, new object[] { viewId, typeIndex, upgrades },
                        new RaiseEventOptions { Receivers = ReceiverGroup.Others },
                        SendOptions.SendReliable);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogDebug("Upgrade effect send failed: " + ex.Message);
                }
            }
            Play(player, typeIndex, upgrades);
        }

        private static void OnEvent(EventData ev)
        {
            if (ev == null || ev.Code != EventCode)
            {
                return;
            }
            try
            {
                // Events from anyone other than the current master client are ignored.
                if (PhotonNetwork.MasterClient == null || ev.Sender != PhotonNetwork.MasterClient.ActorNumber)
                {
                    return;
                }
                object[] data = ev.CustomData as object[];
                // Short or non-array payloads are dropped; wrong element types throw on the casts
                // and are caught below.
                if (data == null || data.Length < 3)
                {
                    return;
                }
                PhotonView pv = PhotonView.Find((int)data[0]);
                PlayerAvatar player = pv != null ? pv.GetComponent<PlayerAvatar>() : null;
                if (player != null)
                {
                    // Received counts are clamped to 1..PotionTypes.Count.
                    Play(player, (int)data[1], Mathf.Clamp((int)data[2], 1, PotionTypes.Count));
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Upgrade effect receive failed: " + ex.Message);
            }
        }

        private static void Play(PlayerAvatar player, int typeIndex, int upgrades)
        {
            // The flash component is added on first use and reused after that, so a new effect
            // restarts the series instead of stacking on it.
            UpgradeFlash flash = player.gameObject.GetComponent<UpgradeFlash>();
            if (flash == null)
            {
                flash = player.gameObject.AddComponent<UpgradeFlash>();
            }
            flash.Begin(typeIndex, upgrades);
        }
    }
}
