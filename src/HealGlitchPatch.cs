using HarmonyLib;
using UnityEngine;

namespace RainbowPotions;

// When the local player's heal effect plays near a potion that just broke,
// the on-screen effect is tinted to match that potion.
[HarmonyPatch]
internal static class HealGlitchPatch
{
    [HarmonyPatch(typeof(CameraGlitch), "PlayShortHeal")]
    [HarmonyPostfix]
    private static void Short() => Apply();

    [HarmonyPatch(typeof(CameraGlitch), "PlayLongHeal")]
    [HarmonyPostfix]
    private static void Long() => Apply();

    private static void Apply()
    {
        if (!Plugin.FeatureActive || CameraGlitch.Instance == null) return;
        PlayerAvatar me = SemiFunc.PlayerAvatarLocal();
        if (me == null) return;

        // The search reaches 6 m past the affect radius, so at the default 3 m a potion breaking
        // up to 9 m away still tints the heal.
        if (BreakRecords.FindNear(me.transform.position, Plugin.AffectRadius.Value + 6f, 8f, out BreakRecord rec))
        {
            // keep it tinted for the effect's duration (changing color for a rainbow potion)
            HealOverlayTint tint = CameraGlitch.Instance.GetComponent<HealOverlayTint>();
            // The tint component is added once and reused, so a later heal calls Begin again and
            // restarts the window.
            if (tint == null) tint = CameraGlitch.Instance.gameObject.AddComponent<HealOverlayTint>();
            tint.Begin(rec.Color, 2.5f, rec.Rainbow);
        }
    }
}

// Keeps re-tinting the effect while it plays.
internal class HealOverlayTint : MonoBehaviour
{
    private Color _target;
    private float _until;
    private bool _rainbow;

    public void Begin(Color target, float seconds, bool rainbow)
    {
        _target = target;
        // A second heal inside the window replaces the color and restarts the 2.5 s timer instead
        // of stacking.
        _until = Time.time + seconds;
        _rainbow = rainbow;
    }

    private void LateUpdate()
    {
        // LateUpdate runs after every Update, so any color set during Update this frame is
        // overwritten.
        if (Time.time > _until || CameraGlitch.Instance == null) return;
        // A rainbow potion ignores the stored color and cycles with time.
        Color c = _rainbow ? Rainbow.ColorAt(Time.time, 0f) : _target;
        Retint.ShiftLive(CameraGlitch.Instance.ActiveParent != null
            ? CameraGlitch.Instance.ActiveParent
            : CameraGlitch.Instance.gameObject, c);
    }
}
