using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace RainbowPotions.Tests;

public class MenuTests
{
    internal static bool Shown => GUIHost.Find("RAINBOW POTIONS") != null;
    private static string Cfg => File.ReadAllText(Host.ConfigPath);
    private static object Value(string key) => Host.Config[Host.Config.Keys.First(d => d.Key == key)].BoxedValue;

    /// <summary>A fresh level, the file holding the defaults, the menu closed.</summary>
    internal static void Fresh()
    {
        Host.Level();
        Host.Config.Save();
        if (Shown) Press(KeyCode.F3);
    }

    /// <summary>A key press, then 1 s of frames: past both debounce windows.</summary>
    internal static void Press(KeyCode key)
    {
        Input.PressKey(key);
        Engine.Run(1f);
    }

    // The wheel over the window's scroll view; plenty of lines reach the top or the bottom.
    private static void Scroll(float lines)
    {
        GUIHost.Scroll(GUIHost.Find("RAINBOW POTIONS").Value.center + new Vector2(0, 300), lines);
        Engine.Frame();
    }

    // Clicks the number box on the title's row and types into it.
    private static void TypeInto(string title, string text)
    {
        Rect t = GUIHost.Find(title).Value;
        GUIHost.Click(GUIHost.Drawn.First(d => d.screenRect.x > t.xMax && Mathf.Abs(d.screenRect.y - t.y) < 5).screenRect.center);
        GUIHost.Type(text);
        Engine.Frame();
    }

    [Fact]
    public void MenuKeyOpensTheWindowWhereAClickChangesAndSavesASetting()
    {
        Fresh();
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
        Press(KeyCode.F3);
        Assert.True(Shown);
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        Assert.True(Cursor.visible);
        Assert.True(PlayerController.instance.InputDisableTimer > 0f);
        Assert.True(InputManager.instance.disableAimingTimer > 0f);

        Scroll(100);
        Assert.True(GUIHost.Click("No damage from potions"));
        Engine.Frame();
        Assert.Equal(false, Value("No Damage From Potions"));
        Assert.Contains("No Damage From Potions = false", Cfg);

        Assert.True(GUIHost.Click("Close"));
        Engine.Run(1f);
        Assert.False(Shown);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Assert.False(Cursor.visible);
        Assert.Equal(0f, PlayerController.instance.InputDisableTimer);
        Assert.Equal(0f, InputManager.instance.disableAimingTimer);
        Press(KeyCode.F3);
        Assert.True(Shown);
        Press(KeyCode.F3);
        Assert.False(Shown);
    }

    [Fact]
    public void TheKeyButtonThenAKeyRebindsTheMenuKeyAndEscCancels()
    {
        Fresh();
        Press(KeyCode.F3);
        Scroll(100);
        Assert.True(GUIHost.Click("F3"));
        Engine.Frame();
        Assert.NotNull(GUIHost.Find("Press a key... (Esc = cancel)"));
        // The press that binds F5 does not also close the menu.
        Press(KeyCode.F5);
        Assert.True(Shown);
        Assert.Equal(KeyCode.F5, Value("Menu Key"));
        Assert.Contains("Menu Key = F5", Cfg);

        Assert.True(GUIHost.Click("F5"));
        Engine.Frame();
        Press(KeyCode.Escape);
        Assert.Equal(KeyCode.F5, Value("Menu Key"));
        Assert.NotNull(GUIHost.Find("The key that opens this menu."));

        Press(KeyCode.F3);
        Assert.True(Shown);
        Press(KeyCode.F5);
        Assert.False(Shown);
        Press(KeyCode.F5);
        Assert.True(Shown);
        Press(KeyCode.F5);
    }

    [Fact]
    public void TypedNumbersAreFilteredRoundedClampedAndSavedASecondLater()
    {
        Fresh();
        Press(KeyCode.F3);
        Scroll(-100);
        TypeInto("Potions per map", "x25");
        TypeInto("Rainbow potion upgrades", "0");
        Scroll(100);
        TypeInto("Hit radius (m)", "2,46");
        Assert.Equal(20, Value("Potions Per Map"));
        Assert.Equal(1, Value("Rainbow Potion Upgrades"));
        Assert.Equal(2.5f, Value("Affect Radius"));

        Engine.Run(0.5f);
        Assert.Contains("Potions Per Map = 5", Cfg);
        Engine.Run(0.7f);
        Assert.Contains("Potions Per Map = 20", Cfg);
        Assert.Contains("Rainbow Potion Upgrades = 1", Cfg);
        Assert.Contains("Affect Radius = 2.5", Cfg);
        Press(KeyCode.F3);
    }

    [Fact]
    public void DraggingASliderSetsAnIntSettingAndSavesOnRelease()
    {
        Fresh();
        Press(KeyCode.F3);
        Scroll(-100);
        // The row starts 12 left of and 6 above its title, which is 110 narrower; the track runs 63 below the row's top.
        Rect t = GUIHost.Find("Rainbow potion upgrades").Value;
        float y = t.y + 57, mid = t.x - 12 + (t.width + 110) / 2;
        GUIHost.Drag(new Vector2(t.x + 10, y), new Vector2(mid, y));
        Engine.Frame();
        Assert.Equal(7, Value("Rainbow Potion Upgrades"));
        Assert.Contains("Rainbow Potion Upgrades = 7", Cfg);
        Press(KeyCode.F3);
    }

    [Fact]
    public void ResetToDefaultsRestoresEverySettingButTheMenuKey()
    {
        Fresh();
        foreach (ConfigDefinition d in Host.Config.Keys)
        {
            ConfigEntryBase e = Host.Config[d];
            e.BoxedValue = e.DefaultValue switch { bool b => !b, int i => i + 1, float f => f + 1f, _ => KeyCode.F5 };
        }
        Host.Config.Save();
        Press(KeyCode.F5);
        Scroll(100);
        Assert.True(GUIHost.Click("Reset to defaults"));
        Engine.Frame();
        foreach (ConfigDefinition d in Host.Config.Keys)
            Assert.Equal(d.Key == "Menu Key" ? KeyCode.F5 : Host.Config[d].DefaultValue, Host.Config[d].BoxedValue);
        Assert.Contains("Menu Key = F5", Cfg);
        Assert.Contains("Potions Per Map = 5", Cfg);
        Press(KeyCode.F5);
        Assert.False(Shown);
    }
}

/// <summary>Runs after every other class (see LoadFirst): once legacy input has thrown, InputCompat reads the Input System
/// for the rest of the process.</summary>
public class MenuLegacyInputOffTests
{
    [Fact]
    public void TheMenuKeyWorksThroughTheInputSystemAndFromAnImguiEventAlone()
    {
        MenuTests.Fresh();
        Input.LegacyDisabled = true;
        try
        {
            // Read both ways in one frame, the press toggles once.
            MenuTests.Press(KeyCode.F3);
            Assert.True(MenuTests.Shown);
            MenuTests.Press(KeyCode.F3);
            Assert.False(MenuTests.Shown);
            // A key IMGUI does not report: only the Input System path sees it.
            Host.Set("General", "Menu Key", KeyCode.Alpha1);
            MenuTests.Press(KeyCode.Alpha1);
            Assert.True(MenuTests.Shown);
            Host.Set("General", "Menu Key", KeyCode.F3);
            // An IMGUI KeyDown with no polled press.
            GUIHost.Queue(new Event { type = EventType.KeyDown, keyCode = KeyCode.F3 });
            Engine.Run(1f);
            Assert.False(MenuTests.Shown);
        }
        finally
        {
            Input.LegacyDisabled = false;
        }
    }
}
