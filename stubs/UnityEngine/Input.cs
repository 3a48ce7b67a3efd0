// Stand-in for the Unity engine's legacy Input, Cursor and Screen: keys the host presses, a legacy-off switch.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public enum CursorLockMode { None, Locked, Confined }

public static class Input
{
    private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();

    /// <summary>When true, GetKeyDown throws as it does with legacy input handling switched off.</summary>
    public static bool LegacyDisabled { get; set; }

    public static bool GetKeyDown(KeyCode key)
    {
        if (LegacyDisabled)
        {
            throw new InvalidOperationException("Legacy input is disabled: use the Input System package.");
        }
        return Down.Contains(key);
    }

    /// <summary>Host side: the key reads as down during the next frame, and an IMGUI KeyDown event is queued for it.</summary>
    public static void PressKey(KeyCode key)
    {
        Down.Add(key);
        GUIHost.Queue(new Event { type = EventType.KeyDown, keyCode = key });
    }

    /// <summary>Whether the host pressed the key for this frame; read by the Input System stand-in.</summary>
    public static bool WasPressedThisFrame(KeyCode key) => Down.Contains(key);

    internal static void EndFrame() => Down.Clear();
}

public static class Cursor
{
    public static CursorLockMode lockState { get; set; }
    public static bool visible { get; set; } = true;
}

public static class Screen
{
    public static int width { get; private set; } = 1920;
    public static int height { get; private set; } = 1080;

    public static void SetResolution(int width, int height, bool fullscreen)
    {
        Screen.width = width;
        Screen.height = height;
    }
}
