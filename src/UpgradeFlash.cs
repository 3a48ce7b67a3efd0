/*
 * Plays a timed series of colored flashes on one player, one per upgrade, from a coroutine on that
 * player's object. Begin restarts the series and stops any series still running. Each step tints
 * the player's material, then plays a camera effect for the owning client, or a sound and a shake
 * for the others. The owner also gets its stats panel shown shortly after the first flash.
 */
using System.Collections;
using Photon.Pun;
using UnityEngine;

namespace RainbowPotions
{
    internal class UpgradeFlash : MonoBehaviour
    {
        private const float Gap = 0.45f; // seconds between two upgrades

        /// <summary>
        /// Looked up lazily from the same GameObject in Begin.
        /// </summary>
        private PlayerAvatar _player;
        /// <summary>
        /// Handle of the running series, so a new Begin can stop it.
        /// </summary>
        private Coroutine _running;

        internal void Begin(int typeIndex, int upgrades)
        {
            if (_player == null)
            {
                _player = GetComponent<PlayerAvatar>();
            }
            if (_running != null)
            {
                StopCoroutine(_running);
            }
            // A count below 1 still gives one flash.
            _running = StartCoroutine(Run(typeIndex, Mathf.Max(1, upgrades)));
        }

        private bool IsLocal
        {
            get
            {
                // Outside multiplayer the player always counts as local.
                if (!SemiFunc.IsMultiplayer())
                {
                    return true; // single player
                }
                PhotonView pv = GetComponent<PhotonView>();
                return pv != null && pv.IsMine;
            }
        }

        private IEnumerator Run(int typeIndex, int upgrades)
        {
            // A negative type index selects rainbow colors.
            bool rainbow = typeIndex < 0;
            // Read once at the start and kept for the whole series.
            bool local = IsLocal;
            for (int i = 0; i < upgrades; i++)
            {
                if (i > 0)
                {
                    // Example: 3 upgrades flash at 0, 0.45 and 0.9 s.
                    yield return new WaitForSeconds(Gap);
                }
                // Ends quietly if the player object was destroyed during the series.
                if (_player == null)
                {
                    yield break;
                }
                // Each rainbow flash shifts the color phase by 0.33, so successive flashes differ.
                Color col = rainbow
                    ? Rainbow.ColorAt(Time.time, i * 0.33f)
                    : PotionTypes.ColorOf(typeIndex);
                // Each effect has its own try, so a failure in one still lets the others and the
                // later steps run.
                try
                {
                    _player.playerHealth.SetMaterialSpecial(col);
                }
                catch
                {
                }
                try
                {
                    if (local)
                    {
                        // camera effect for the local player
                        if (CameraGlitch.Instance != null)
                        {
                            CameraGlitch.Instance.PlayUpgrade();
                        }
                    }
                    else
                    {
                        // a remote player: the upgrade sound from the second
                        // upgrade on, and a small shake near by
                        if (i > 0 && _player.playerHealth.upgradeOther != null)
                        {
                            _player.playerHealth.upgradeOther.Play(_player.transform.position, 1f, 1f, 1f, 1f);
                        }
                        if (GameDirector.instance != null && GameDirector.instance.CameraImpact != null)
                        {
                            GameDirector.instance.CameraImpact.ShakeDistance(
                                5f, 1f, 6f, _player.transform.position, 0.2f);
                        }
                    }
                }
                catch
                {
                }

                if (local && i == 0)
                {
                    // Started as its own coroutine, so a later Begin that stops _running does not
                    // cancel it.
                    StartCoroutine(ShowStatsSoon());
                }
            }
            // Cleared on a normal end; a stopped series leaves it for the next Begin to overwrite.
            _running = null;
        }

        private IEnumerator ShowStatsSoon()
        {
            yield return new WaitForSeconds(0.35f);
            try
            {
                if (StatsUI.instance != null)
                {
                    StatsUI.instance.Fetch();
                    StatsUI.instance.ShowStats();
                }
            }
            catch
            {
            }
        }
    }
}
