// Stand-in for the Input System package's keyboard: Keyboard.current[key].wasPressedThisFrame, fed by the host's key presses.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem;

public enum Key
{
    None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket,
    Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
    LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
    LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
    CapsLock, NumLock, PrintScreen, ScrollLock, Pause, NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus,
    NumpadMinus, NumpadPeriod, NumpadEquals, Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6,
    Numpad7, Numpad8, Numpad9, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15
}

public abstract class InputControl
{
}

public class ButtonControl : InputControl
{
    internal KeyCode Code;

    public bool wasPressedThisFrame => Code != KeyCode.None && Input.WasPressedThisFrame(Code);
}

public class KeyControl : ButtonControl
{
    public Key keyCode { get; internal set; }
}

public class Keyboard
{
    private readonly Dictionary<Key, KeyControl> _keys = new Dictionary<Key, KeyControl>();

    public static Keyboard current { get; } = new Keyboard();

    public KeyControl this[Key key]
    {
        get
        {
            if (!_keys.TryGetValue(key, out KeyControl c))
            {
                c = _keys[key] = new KeyControl { keyCode = key, Code = ToKeyCode(key) };
            }
            return c;
        }
    }

    // The engine's key code for a key: Digit1 -> Alpha1, Numpad5 -> Keypad5, Enter -> Return, LeftCtrl -> LeftControl.
    private static KeyCode ToKeyCode(Key key)
    {
        string n = key.ToString();
        switch (key)
        {
            case Key.Enter: n = "Return"; break;
            case Key.NumpadEnter: n = "KeypadEnter"; break;
            case Key.LeftCtrl: n = "LeftControl"; break;
            case Key.RightCtrl: n = "RightControl"; break;
            default:
                n = n.StartsWith("Digit") ? "Alpha" + n.Substring(5)
                    : n.StartsWith("Numpad") && n.Length == 7 ? "Keypad" + n.Substring(6) : n;
                break;
        }
        // In this stub, a key with no same-named KeyCode becomes None, so its wasPressedThisFrame
        // is always false; the Input System reports such keys.
        return Enum.TryParse(n, out KeyCode k) ? k : KeyCode.None;
    }
}
