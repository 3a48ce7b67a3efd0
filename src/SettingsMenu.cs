/*
 * Draws a draggable, screen-scaled IMGUI window that edits the plugin's config entries and the
 * menu key. Update polls the menu key, or every key while rebinding. OnGUI also catches F1–F15 key
 * events, and ToggleKey's time window stops one press from toggling twice. While the window is
 * open, Update keeps the cursor free every frame; Toggle restores the saved cursor state on close
 * and saves the config. Each number row pairs a text box, whose in-progress text lives in _bufs by
 * config key, with a hand-drawn slider. Styles and rounded textures are built once, on the first
 * OnGUI call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace RainbowPotions
{
    // Ingame settings menu (press the menu key). Draws everything itself:
    // no prefabs, no UI framework, nothing extra to download.
    internal class SettingsMenu : MonoBehaviour
    {
        /// <summary>
        /// Static flag flipped only by Toggle; while true, the window is drawn and the cursor is
        /// kept free.
        /// </summary>
        internal static bool IsOpen;

        /// <summary>
        /// Reflection handle to the player's private input-disable field; it is null when the field
        /// is not found, which KeepCursorFree checks before writing.
        /// </summary>
        private static readonly FieldInfo InputDisableTimer =
            AccessTools.Field(typeof(PlayerController), "InputDisableTimer");

        /// <summary>
        /// Position and size in unscaled menu units, because OnGUI draws under a scale matrix; the
        /// width and height are shrunk every frame to fit the screen.
        /// </summary>
        private Rect _rect = new Rect(80f, 60f, 620f, 640f);
        private Vector2 _scroll;
        private bool _rebinding;
        /// <summary>
        /// Time of the last accepted toggle in unscaled seconds; starting at -9 means the first
        /// press is never inside the debounce window.
        /// </summary>
        private float _toggleAt = -9f;
        /// <summary>
        /// Cursor state captured on open and restored on close.
        /// </summary>
        private CursorLockMode _prevLock;
        private bool _prevVisible;

        /// <summary>
        /// Built lazily by BuildStyles; a null _label marks them as not yet built.
        /// </summary>
        private GUIStyle _label, _small, _hint, _title, _card, _field, _button, _section;
        private Texture2D _tField;
        /// <summary>
        /// Text-box contents keyed by config key, so a half-typed number survives from one frame to
        /// the next.
        /// </summary>
        private readonly Dictionary<string, string> _bufs = new Dictionary<string, string>();

        // --- input ---

        private void Update()
        {
            try
            {
                // While rebinding, the menu key itself is not checked, so the press that picks the
                // new key cannot also toggle the menu.
                if (_rebinding)
                {
                    foreach (KeyCode k in Enum.GetValues(typeof(KeyCode)))
                    {
                        // Left and right mouse and every joystick button are skipped, so the click
                        // on the key button cannot bind itself; other mouse buttons can still be
                        // picked.
                        if (k == KeyCode.None || k == KeyCode.Mouse0 || k == KeyCode.Mouse1
                            || (k >= KeyCode.JoystickButton0 && k <= KeyCode.Joystick8Button19))
                        {
                            continue;
                        }
                        if (InputCompat.GetKeyDown(k))
                        {
                            // Escape ends rebinding without changing the key.
                            if (k != KeyCode.Escape)
                            {
                                Plugin.MenuKey.Value = k;
                                Plugin.SaveConfig();
                            }
                            _rebinding = false;
                            // Stamping the toggle time makes OnGUI ignore this same press for 0.7
                            // s if the new key is an F key.
                            _toggleAt = Time.unscaledTime;
                            break;
                        }
                    }
                }
                else if (InputCompat.GetKeyDown(Plugin.MenuKey.Value))
                {
                    ToggleKey(false);
                }
                // Checked after the key handling, so a press that closes the menu this frame stops
                // the cursor forcing at once.
                if (IsOpen)
                {
                    KeepCursorFree();
                }
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so one bad frame does not end the key polling.
                Plugin.Log.LogWarning("Menu update: " + e.Message);
            }
        }

        private void ToggleKey(bool fromGui)
        {
            float now = Time.unscaledTime;
            // A press from OnGUI needs 0.7 s since the last toggle, and a press from Update needs
            // 0.15 s. Example: Update toggles at t=10.00 and OnGUI sees the same press at t=10.01;
            // 0.01 < 0.7, so it is ignored.
            if (now - _toggleAt < (fromGui ? 0.7f : 0.15f))
            {
                return; // the native and the OnGUI key came in together
            }
            _toggleAt = now;
            Toggle();
        }

        private void Toggle()
        {
            IsOpen = !IsOpen;
            if (IsOpen)
            {
                // Saved before KeepCursorFree starts overwriting the cursor every frame.
                _prevLock = Cursor.lockState;
                _prevVisible = Cursor.visible;
                // Centres the window in scaled units, at least 8 from the edge. Example at
                // 1920x1080 (scale 1): x = (1920-620)/2 = 650, y = (1080-640)/2 = 220.
                _rect.x = Mathf.Max(8f, (Screen.width / Scale() - _rect.width) / 2f);
                _rect.y = Mathf.Max(8f, (Screen.height / Scale() - _rect.height) / 2f);
            }
            else
            {
                // Closing cancels any pending rebind and writes the config out.
                _rebinding = false;
                Plugin.SaveConfig();
                try
                {
                    // Clears IMGUI keyboard focus from any number box; errors here are ignored.
                    GUI.FocusControl("");
                    GUIUtility.keyboardControl = 0;
                }
                catch
                {
                }
                // A saved None becomes Locked; the cursor is shown again only if it was both
                // visible and unlocked before opening.
                Cursor.lockState = _prevLock == CursorLockMode.None ? CursorLockMode.Locked : _prevLock;
                Cursor.visible = _prevVisible && _prevLock == CursorLockMode.None;
            }
        }

        private void KeepCursorFree()
        {
            // Forced every frame while open, so any lock set in between is undone on the next
            // frame.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            // During the Load game state only the cursor is freed; the player timer and aiming are
            // left alone.
            if (GameDirector.instance != null
                && GameDirector.instance.currentState == GameDirector.gameState.Load)
            {
                return;
            }
            if (InputDisableTimer != null && PlayerController.instance != null)
            {
                // Writes 0.1 into the private timer every frame, so it is refreshed for as long as
                // the menu stays open.
                InputDisableTimer.SetValue(PlayerController.instance, 0.1f);
            }
            if (InputManager.instance != null)
            {
                // Aiming is disabled for 0.2 s in the same way and renewed every frame.
                InputManager.instance.DisableAiming(0.2f);
            }
        }

        // The menu scales with the screen height, so it stays readable and
        // on the screen on big displays.
        private static float Scale()
        {
            // Example: a height of 1080 px gives 1.0, 2160 gives 2.0 clamped to 1.6, and 720 gives
            // 0.67 clamped to 0.8.
            return Mathf.Clamp(Screen.height / 1080f, 0.8f, 1.6f);
        }

        // --- drawing ---

        private static readonly Color Bg = new Color(0.085f, 0.085f, 0.115f, 0.97f);
        private static readonly Color Card = new Color(0.135f, 0.135f, 0.180f, 1f);
        private static readonly Color Row = new Color(0.180f, 0.180f, 0.240f, 1f);
        private static readonly Color TextC = new Color(0.94f, 0.94f, 0.98f, 1f);
        private static readonly Color Dim = new Color(0.62f, 0.62f, 0.72f, 1f);
        private static readonly Color Accent = new Color(0.66f, 0.52f, 1f, 1f);
        private static readonly Color Off = new Color(0.42f, 0.43f, 0.47f, 1f);

        private void OnGUI()
        {
            // GUI.skin may only be used inside OnGUI, so the styles are built on the first OnGUI
            // call rather than in field initialisers.
            if (_label == null)
            {
                BuildStyles();
            }

            Event e = Event.current;
            KeyCode menuKey = Plugin.MenuKey.Value;
            // Only F1–F15 are caught here from the GUI event, in addition to the Update poll;
            // Use() keeps the event from reaching later GUI code.
            if (e != null && e.type == EventType.KeyDown && e.keyCode == menuKey
                && (menuKey >= KeyCode.F1 && menuKey <= KeyCode.F15) && !_rebinding)
            {
                ToggleKey(true);
                e.Use();
            }

            if (!IsOpen)
            {
                return;
            }

            Matrix4x4 old = GUI.matrix;
            float scale = Scale();
            // Everything below is laid out in unscaled units and multiplied by scale; the old
            // matrix is put back at the end.
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            // Shrinks the window to the screen minus a 16-unit margin. Example at 1280x720 with
            // scale 0.8: height = min(640, 900-16) = 640.
            _rect.width = Mathf.Min(620f, Screen.width / scale - 16f);
            _rect.height = Mathf.Min(640f, Screen.height / scale - 16f);

            // GUI.Window returns the rect after any drag; the empty content and style leave all
            // drawing to DrawWindow.
            _rect = GUI.Window(5394509, _rect, DrawWindow, GUIContent.none, GUIStyle.none);
            // Keeps at least 120 units of width and 60 of height on screen, so the header can
            // always be reached and dragged back.
            _rect.x = Mathf.Clamp(_rect.x, 0f, Mathf.Max(0f, Screen.width / scale - 120f));
            _rect.y = Mathf.Clamp(_rect.y, 0f, Mathf.Max(0f, Screen.height / scale - 60f));
            GUI.matrix = old;
        }

        private void DrawWindow(int id)
        {
            // Shapes are painted only on the Repaint pass; the other passes only handle layout and
            // input.
            if (Event.current.type == EventType.Repaint)
            {
                RFill(new Rect(0, 0, _rect.width, _rect.height), Bg, 20f);
            }

            GUI.Label(new Rect(22f, 14f, 360f, 30f), RainbowText("RAINBOW POTIONS"), _title);
            // Placed relative to the width, so it stays right-aligned as the window narrows.
            GUI.Label(new Rect(_rect.width - 230f, 20f, 208f, 22f),
                Plugin.MenuKey.Value + " = close", new GUIStyle(_small) { alignment = TextAnchor.MiddleRight });

            // The layout area sits below the 54-unit header; all rows scroll inside it.
            GUILayout.BeginArea(new Rect(16, 54, _rect.width - 32, _rect.height - 70));
            _scroll = GUILayout.BeginScrollView(_scroll);

            CardBegin("HOST SETTINGS", "Only the host's values count. Players without the mod still get the effects.");
            Toggle(Plugin.SpawnEverywhere, "Potions on every map", "Normally potions only spawn on the Wizard map.");
            IntRow(Plugin.PotionsPerMap, "Potions per map", "How many potions lie on a map (max 20). Less on small maps.", 0, 20);
            IntRow(Plugin.UpgradeAmount, "Upgrade amount", "Upgrade levels a player gets per broken potion (1x - 5x).", 1, 5);
            IntRow(Plugin.RainbowPerMap, "Rainbow potions per map", "Potions that keep changing color and hold several upgrades.", 0, 5);
            // The upper bound follows the number of potion types, so the slider range changes with
            // that count.
            IntRow(Plugin.RainbowUpgrades, "Rainbow potion upgrades", "How many different random upgrades a rainbow potion gives.", 1, PotionTypes.Count);
            Toggle(Plugin.HealEnabled, "Heal on break", "Everybody standing in the heal cloud gets healed.");
            IntRow(Plugin.HealPercent, "Heal percent", "Percent of max HP that gets healed.", 0, 100);
            FloatRow(Plugin.AffectRadius, "Hit radius (m)", "Only the player it breaks on (head, body or feet) gets the upgrade.", 0.5f, 10f);
            Toggle(Plugin.NoDamage, "No damage from potions", "A potion that breaks on a player does not hurt.");
            CardEnd();

            CardBegin("YOUR SETTINGS", "Only for you: looks and texts.");
            Toggle(Plugin.UseShopColors, "Use shop upgrade colors", "Off = built-in color palette. Applies to new potions.");
            Toggle(Plugin.HintsEnabled, "Hints", "Your character mumbles hints about the potion you hold.");
            FloatRow(Plugin.HintInterval, "Hint interval (s)", "Seconds between hints while holding a potion.", 3f, 30f);
            KeyRow();
            CardEnd();

            GUILayout.Space(4);
            GUILayout.BeginHorizontal();
            if (Btn("Reset to defaults", 170))
            {
                ResetAll();
            }
            GUILayout.FlexibleSpace();
            if (Btn("Close", 110))
            {
                // Calls the no-argument Toggle directly, bypassing the key debounce.
                Toggle();
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(6);
            GUILayout.EndScrollView();
            GUILayout.EndArea();

            // Only the top 50 units drag the window; that strip holds only labels, so dragging
            // there does not clash with any control.
            GUI.DragWindow(new Rect(0, 0, _rect.width, 50f));
        }

        private void CardBegin(string title, string sub)
        {
            // Each CardBegin opens a vertical group that the matching CardEnd must close, or
            // GUILayout's groups end up unbalanced.
            GUILayout.BeginVertical(_card);
            GUILayout.Label(title, _section);
            if (!string.IsNullOrEmpty(sub))
            {
                GUILayout.Label(sub, _hint);
            }
            GUILayout.Space(6);
        }

        private void CardEnd()
        {
            GUILayout.EndVertical();
            GUILayout.Space(8);
        }

        // A toggle row: the whole row is the switch.
        private void Toggle(ConfigEntry<bool> e, string title, string desc)
        {
            // Reserves a full-width 52-unit row from the layout on every pass, so the layout and
            // repaint passes see the same rect.
            Rect r = GUILayoutUtility.GetRect(10f, 52f, GUILayout.ExpandWidth(true));
            bool hover = r.Contains(Event.current.mousePosition);
            bool v = e.Value;
            if (Event.current.type == EventType.Repaint)
            {
                // Hover lightens the row 6 % toward white.
                RFill(r, Color.Lerp(Row, Color.white, hover ? 0.06f : 0f), 12f);

                Rect sw = new Rect(r.xMax - 60f, r.center.y - 13f, 46f, 26f);
                RFill(sw, v ? Accent : Off, 13f);
                // The knob sits at the right end when on and at the left end when off, 2 units
                // inside the track.
                RFill(new Rect(v ? sw.xMax - 24f : sw.x + 2f, sw.y + 2f, 22f, 22f),
                    new Color(0.98f, 0.98f, 0.98f), 11f);

                GUI.Label(new Rect(r.x + 12f, r.y + 5f, r.width - 80f, 22f), title, _label);
                GUI.Label(new Rect(r.x + 12f, r.y + 26f, r.width - 80f, 22f), desc, _small);
            }
            // An invisible button covering the whole row takes the click, flips the value and
            // saves at once.
            if (GUI.Button(r, GUIContent.none, GUIStyle.none))
            {
                e.Value = !v;
                Plugin.SaveConfig();
            }
            GUILayout.Space(3);
        }

        private void IntRow(ConfigEntry<int> e, string title, string desc, int min, int max)
        {
            // Text and slider changes both come back as a float. It is rounded and clamped, and
            // written only when it differs, so the entry is not set every frame.
            float v = SliderRow(e.Definition.Key, title, desc, e.Value, min, max, true, out _);
            int i = Mathf.Clamp(Mathf.RoundToInt(v), min, max);
            if (i != e.Value)
            {
                e.Value = i;
            }
        }

        private void FloatRow(ConfigEntry<float> e, string title, string desc, float min, float max)
        {
            float v = SliderRow(e.Definition.Key, title, desc, e.Value, min, max, false, out _);
            // Rounds to one decimal, for example 2.46 becomes 2.5, then clamps.
            v = Mathf.Clamp(Mathf.Round(v * 10f) / 10f, min, max);
            // The tolerance compare avoids rewriting an equal float.
            if (Mathf.Abs(v - e.Value) > 0.0001f)
            {
                e.Value = v;
            }
        }

        private float SliderRow(string key, string title, string desc, float value,
            float min, float max, bool integer, out string typed)
        {
            // The row is 78 units high: title and hint at the top, number box at the top right,
            // slider along the bottom.
            Rect r = GUILayoutUtility.GetRect(10f, 78f, GUILayout.ExpandWidth(true));

            // text box for exact numbers
            string name = "num_" + key;
            // The box's control name is built from the key, so focus can be tested row by row.
            bool focused = GUI.GetNameOfFocusedControl() == name;
            string buf;
            if (!_bufs.TryGetValue(key, out buf))
            {
                buf = "";
            }
            string shown = integer ? Mathf.RoundToInt(value).ToString() : value.ToString("0.0", CultureInfo.InvariantCulture);
            // When unfocused, the box mirrors the current value; while focused it keeps what the
            // user typed.
            if (!focused)
            {
                buf = shown;
            }

            if (Event.current.type == EventType.Repaint)
            {
                RFill(r, Row, 12f);
                GUI.Label(new Rect(r.x + 12f, r.y + 6f, r.width - 110f, 22f), title, _label);
                GUI.Label(new Rect(r.x + 12f, r.y + 27f, r.width - 110f, 22f), desc, _small);
            }

            Rect tb = new Rect(r.xMax - 84f, r.y + 8f, 72f, 30f);
            GUI.SetNextControlName(name);
            // At most 6 characters are accepted.
            string t = GUI.TextField(tb, buf, 6, _field);
            if (t != buf)
            {
                var sb = new System.Text.StringBuilder();
                foreach (char c in t)
                {
                    // Keeps digits, plus '.' and ',' for floats, with ',' turned into '.'; for
                    // example, "2,5x" becomes "2.5".
                    if ((c >= '0' && c <= '9') || (!integer && (c == '.' || c == ',')))
                    {
                        sb.Append(c == ',' ? '.' : c);
                    }
                }
                buf = sb.ToString();
                float v;
                // Empty or unparsable text leaves the value as it was.
                if (float.TryParse(buf, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                {
                    // Above max, both the value and the box snap to max. Below min only the value
                    // is clamped and the text stays, so typing 15 into a 3–30 box can pass through
                    // "1".
                    if (v > max)
                    {
                        v = max;
                        buf = integer ? ((int)max).ToString() : max.ToString("0.0", CultureInfo.InvariantCulture);
                    }
                    value = Mathf.Clamp(v, min, max);
                    // Typed changes are saved through SaveSoon, and slider releases through
                    // SaveConfig.
                    Plugin.SaveSoon();
                }
            }
            // Stored back on every pass, so the next frame starts from the filtered text.
            _bufs[key] = buf;

            // slider
            Rect sr = new Rect(r.x + 16f, r.y + 54f, r.width - 32f, 18f);
            // The slider gets the value that may have just come from the box.
            float nv = DrawSlider(sr, value, min, max, integer);
            if (Mathf.Abs(nv - value) > 0.0001f)
            {
                value = nv;
                // A slider move rewrites the box text and drops its focus, so the box shows the
                // new value instead of old typing.
                _bufs[key] = integer ? Mathf.RoundToInt(value).ToString()
                    : value.ToString("0.0", CultureInfo.InvariantCulture);
                if (focused)
                {
                    GUI.FocusControl("");
                }
            }
            GUILayout.Space(3);

            // typed carries the filtered box text.
            typed = buf;
            return value;
        }

        private float DrawSlider(Rect r, float value, float min, float max, bool integer)
        {
            // The passive id is taken on every event in the same order, so the hotControl set on
            // MouseDown matches on the later drag and up events.
            int id = GUIUtility.GetControlID(FocusType.Passive);
            Event e = Event.current;
            // The grab area reaches 10 units past each end of the track and 4 above and below it.
            Rect hit = new Rect(r.x - 10f, r.y - 4f, r.width + 20f, r.height + 8f);

            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (e.button == 0 && hit.Contains(e.mousePosition))
                    {
                        // Claiming hotControl lets a drag continue when the pointer leaves the
                        // row.
                        GUIUtility.hotControl = id;
                        value = FromMouse(r, e.mousePosition.x, min, max, integer);
                        e.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id)
                    {
                        value = FromMouse(r, e.mousePosition.x, min, max, integer);
                        e.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        // Saved once on release rather than on every drag step.
                        Plugin.SaveConfig();
                        e.Use();
                    }
                    break;
                case EventType.Repaint:
                    // The value's 0..1 share of the range; for example, 5 in 0..20 gives 0.25.
                    float f = Mathf.InverseLerp(min, max, value);
                    Rect track = new Rect(r.x, r.center.y - 3f, r.width, 6f);
                    RFill(track, Off, 3f);
                    // The filled part is at least 6 units wide, so a value at min still shows a
                    // stub.
                    RFill(new Rect(track.x, track.y, Mathf.Max(6f, track.width * f), track.height), Accent, 3f);
                    float px = r.x + r.width * f;
                    // The knob brightens while dragged or hovered.
                    bool act = GUIUtility.hotControl == id || hit.Contains(e.mousePosition);
                    RFill(new Rect(px - 9f, r.center.y - 9f, 18f, 18f), act ? Color.white : new Color(0.96f, 0.96f, 0.98f), 9f);
                    break;
            }
            return value;
        }

        private static float FromMouse(Rect r, float x, float min, float max, bool integer)
        {
            // Maps the pointer x to 0..1 across the track, clamped at both ends. Example: a track
            // at x 16 with width 500 and the pointer at 166 gives 0.3; range 3..30 then gives
            // 11.1.
            float f = Mathf.Clamp01((x - r.x) / r.width);
            float v = Mathf.Lerp(min, max, f);
            if (integer)
            {
                // Integers round to whole steps, and floats to one decimal.
                return Mathf.Round(v);
            }
            return Mathf.Round(v * 10f) / 10f;
        }

        private void KeyRow()
        {
            Rect r = GUILayoutUtility.GetRect(10f, 52f, GUILayout.ExpandWidth(true));
            if (Event.current.type == EventType.Repaint)
            {
                RFill(r, Row, 12f);
                GUI.Label(new Rect(r.x + 12f, r.y + 5f, r.width - 200f, 22f), "Menu key", _label);
                GUI.Label(new Rect(r.x + 12f, r.y + 26f, r.width - 200f, 22f),
                    _rebinding ? "Press a key... (Esc = cancel)" : "The key that opens this menu.", _small);
            }
            Rect kb = new Rect(r.xMax - 164f, r.y + 10f, 152f, 32f);
            // Clicking starts rebinding and clicking again cancels it; the new key itself is
            // captured in Update.
            if (GUI.Button(kb, _rebinding ? "..." : Plugin.MenuKey.Value.ToString(), _button))
            {
                _rebinding = !_rebinding;
            }
            GUILayout.Space(3);
        }

        private bool Btn(string label, float width)
        {
            return GUILayout.Button(label, _button, GUILayout.Width(width), GUILayout.Height(34f));
        }

        private void ResetAll()
        {
            Plugin.ResetAll();
            // Clearing the buffers makes every box reload from the reset values.
            _bufs.Clear();
            Plugin.SaveConfig();
        }

        // --- styles & drawing ---

        private void BuildStyles()
        {
            _label = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold, wordWrap = false };
            _label.normal.textColor = TextC;
            _small = new GUIStyle(GUI.skin.label) { fontSize = 12, wordWrap = false };
            _small.normal.textColor = Dim;
            // Hints wrap, unlike the other small text.
            _hint = new GUIStyle(_small) { wordWrap = true };
            // richText lets the color tags from RainbowText render.
            _title = new GUIStyle(GUI.skin.label) { fontSize = 20, fontStyle = FontStyle.Bold, richText = true };
            _title.normal.textColor = TextC;
            _section = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold };
            _section.normal.textColor = Accent;
            _card = new GUIStyle(GUI.skin.box) { padding = new RectOffset(14, 14, 12, 12), margin = new RectOffset(0, 0, 4, 4) };
            _card.normal.background = RoundTex(14, Card);
            // A border equal to the corner radius keeps the rounded corners unstretched as the
            // card grows.
            _card.border = new RectOffset(14, 14, 14, 14);

            // One texture is shared by the field's normal, hover and focused states, so only the
            // text color shows focus.
            _tField = RoundTex(8, new Color(0.07f, 0.07f, 0.10f, 1f));
            _field = new GUIStyle(GUI.skin.textField) { fontSize = 14, alignment = TextAnchor.MiddleCenter };
            _field.normal.background = _tField;
            _field.focused.background = _tField;
            _field.hover.background = _tField;
            _field.border = new RectOffset(8, 8, 8, 8);
            _field.normal.textColor = TextC;
            _field.hover.textColor = TextC;
            _field.focused.textColor = Accent;
            _field.padding = new RectOffset(6, 6, 5, 5);

            Texture2D norm = RoundTex(10, Row);
            // Hover and pressed share a texture 45 % of the way from Row to Accent.
            Texture2D hot = RoundTex(10, Color.Lerp(Row, Accent, 0.45f));
            _button = new GUIStyle(GUI.skin.button) { fontSize = 13, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            _button.normal.background = norm;
            _button.hover.background = hot;
            _button.active.background = hot;
            _button.border = new RectOffset(10, 10, 10, 10);
            _button.normal.textColor = TextC;
            _button.hover.textColor = Color.white;
            _button.active.textColor = Color.white;
        }

        private static Texture2D RoundTex(int radius, Color c)
        {
            // The texture is 2·radius+2 pixels square; for example, radius 14 gives 30 px.
            int size = radius * 2 + 2;
            // HideAndDontSave keeps the texture out of the hierarchy and from being unloaded with
            // scenes.
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Bilinear };
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Nearest point of the inner rectangle; d is how far the pixel lies from it.
                    float cx = Mathf.Clamp(x, radius, size - 1 - radius);
                    float cy = Mathf.Clamp(y, radius, size - 1 - radius);
                    float d = Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
                    // Alpha fades over about one pixel at the edge. Example: corner pixel (0,0) at
                    // radius 10 has d ≈ 14.1, so a = 10 - 14.1 + 0.5 < 0 and the pixel is
                    // transparent.
                    float a = Mathf.Clamp01(radius - d + 0.5f);
                    tex.SetPixel(x, y, new Color(c.r, c.g, c.b, c.a * a));
                }
            }
            // Apply uploads the SetPixel changes to the GPU.
            tex.Apply();
            return tex;
        }

        private static void RFill(Rect r, Color c, float radius)
        {
            // Tints the white texture with c and rounds its corners by radius; a border width of
            // zero draws a filled shape.
            GUI.DrawTexture(r, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, c, 0f, radius);
        }

        // Title letters, each one a step further along the hue circle.
        private static string RainbowText(string s)
        {
            var sb = new System.Text.StringBuilder();
            int index = 0;
            foreach (char c in s)
            {
                // Spaces are copied plain and do not advance the hue.
                if (c == ' ')
                {
                    sb.Append(' ');
                    continue;
                }
                // The hue steps 0.075 per letter and wraps at 1; the 14th letter of the title sits
                // at 0.975.
                Color col = Color.HSVToRGB(index * 0.075f % 1f, 0.55f, 1f);
                sb.Append("<color=#").Append(ColorUtility.ToHtmlStringRGB(col)).Append('>').Append(c).Append("</color>");
                index++;
            }
            return sb.ToString();
        }
    }
}
