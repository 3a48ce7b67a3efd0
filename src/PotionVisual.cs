/*
 * Drives one potion's look and speech each frame while the feature is active. Start caches the
 * grab and impact components and the potion's type. Update mirrors the no-damage option onto the
 * impact detector, then tints the potion through a TintHandle. Rainbow potions re-tint every frame
 * with a cycling colour; other potions re-tint only when their palette colour changes. When the
 * local player holds the potion, HandleHints speaks one intro line and then hint lines on a timer
 * through ChatManager's possessed chat. ReleaseTint restores the original materials and stops
 * further recolouring.
 */
using HarmonyLib;
using UnityEngine;

namespace RainbowPotions {
    // Recolour a held upgrade potion and speak its hint in its colour.
    internal class PotionVisual : MonoBehaviour {
        private PhysGrabObject? _grab;
        private int _type;
        private Color _color;
        private bool _wasRainbow;
        /// <summary>
        /// Once set, nothing here clears it, so a released visual never tints again.
        /// </summary>
        private bool _released;     // true after the feature closes; keeps this visual from recolouring
        /// <summary>
        /// A random phase in 0..1, so rainbow potions do not all cycle in step.
        /// </summary>
        private float _offset;
        private bool _wasHeld;
        private bool _introDone;
        private float _hintTimer;
        /// <summary>
        /// Reads the grabber's grabbed object through reflection; it is null if the field is
        /// absent, which makes HeldByMe always false.
        /// </summary>
        private static readonly System.Reflection.FieldInfo? GrabbedObject = AccessTools.Field(typeof(PhysGrabber), "grabbedPhysGrabObject");

        private TintHandle? _handle;
        private PhysGrabObjectImpactDetector? _impact;
        /// <summary>
        /// The detector's own value, restored whenever the feature or the no-damage option is off.
        /// </summary>
        private bool _origHurtDisable;
        private int _lastHint = -1;

        private void Start()
        {
            _grab = GetComponent<PhysGrabObject>();
            _impact = GetComponent<PhysGrabObjectImpactDetector>();
            // Captured before Update first overrides the flag.
            if (_impact != null) _origHurtDisable = _impact.playerHurtDisable;
            _type = Plugin.TypeIndexOf(gameObject);
            _color = PotionTypes.ColorOf(_type);
            _offset = Random.value;
        }
        // On close, restore and stop.
        internal void ReleaseTint()
        {
            _handle?.Restore();
            _handle = null;
            _released = true;
        }

        private void Update() {
            bool on = Plugin.FeatureActive;
            // Keep the damage flag live while this potion is up.
            if (_impact != null) _impact.playerHurtDisable = on && Plugin.NoDamage.Value || _origHurtDisable;
            if (!on || _released) return;

            if (_handle == null) {
                // Capturing is deferred to the first active frame, and happens again after
                // ReleaseTint only if _released were cleared.
                _handle = TintHandle.Capture(gameObject, Plugin.LogMaterials.Value);
                _wasRainbow = false;
                // Resets the remembered colour so the non-rainbow branch below reapplies the
                // palette colour to the freshly captured handle.
                _color = new Color(-1f, -1f, -1f);
            }

            bool rainbow = RainbowSet.IsRainbow(gameObject);
            if (rainbow) {
                _color = Rainbow.ColorAt(Time.time, _offset);
                _handle!.ApplyRainbow(_color);
                _wasRainbow = true;
            } else {
                Color want = PotionTypes.ColorOf(_type);
                // Rainbow potions re-tint every frame. Others re-tint only after leaving the
                // rainbow set or when a palette rebuild gives a new colour.
                if (_wasRainbow || want != _color) {
                    _color = want;
                    _handle!.Apply(_color, particles: true);
                    _wasRainbow = false;
                }
            }

            HandleHints(rainbow);
        }

        private bool HeldByMe()
        {
            // True only when this potion is grabbed and the local grabber's grabbed object is this
            // same PhysGrabObject, so another player's grab does not trigger hints.
            return _grab != null && _grab.grabbed && PhysGrabber.instance != null
                && PhysGrabber.instance.grabbed
                && GrabbedObject?.GetValue(PhysGrabber.instance) is PhysGrabObject g && g == _grab;
        }

        // One intro when first held, then a short line every HintInterval.
        private void HandleHints(bool rainbow)
        {
            if (!Plugin.HintsEnabled.Value || ChatManager.instance == null) return;

            // Letting go resets the pickup delay, but _introDone stays set, so each potion gives
            // its intro only once.
            if (!HeldByMe()) { _wasHeld = false; return; }

            if (!_wasHeld) {
                // Just picked up. Start waiting out a grab animation before the first line.
                _wasHeld = true;
                _hintTimer = 0.4f;
            }
            // This returns before the timer is reduced, so the countdown pauses while another line
            // is being spoken.
            if (ChatManager.instance.StateIsPossessed()) return; // Don't interrupt a line already being spoken.

            _hintTimer -= Time.deltaTime;
            if (_hintTimer > 0f) return;

            string[] pool = rainbow ? PotionTypes.RainbowHints : PotionTypes.All[_type].Hints;
            string text;
            if (!_introDone) {
                string[] intros = rainbow ? RainbowIntros : Intros;
                // The integer Random.Range excludes its upper bound, so every index is valid.
                text = intros[Random.Range(0, intros.Length)];
                _introDone = true;
                _hintTimer = 3.5f;
            } else {
                // Avoid repeating the previous line.
                int idx;
                do { idx = Random.Range(0, pool.Length); }
                while (pool.Length > 1 && idx == _lastHint);
                _lastHint = idx;
                text = pool[idx];
                // The next hint comes after HintInterval plus 0 to 4 extra seconds.
                _hintTimer = Plugin.HintInterval.Value + Random.Range(0f, 4f);
            }

            Speak(text, rainbow ? Rainbow.ColorAt(Time.time, _offset) : _color);
        }

        // Speak the line through the possessed chat in the given colour.
        private static void Speak(string text, Color color)
        {
            // The start and end calls bracket the single PossessChat line.
            ChatManager.instance.PossessChatScheduleStart(10);
            ChatManager.instance.PossessChat(ChatManager.PossessChatID.None, text, 1f, color, 0f, false, 0, null, "en-US");
            ChatManager.instance.PossessChatScheduleEnd();
        }

        private static readonly string[] Intros =
        [
            "Oooooh, what does this potion do?",
            "Hmm... what does this potion do?",
            "Ooooh, shiny. What does this one do?",
            "Wait, what does this potion do?"
        ];

        private static readonly string[] RainbowIntros =
        [
            "Woooah! What does THIS potion do?!",
            "Ooooh, it keeps changing color! What does it do?",
            "Wait... why is this one every color at once?"
        ];
    }
}
