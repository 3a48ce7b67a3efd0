// Stand-in for the game's players, stats, chat, camera effects and managers (global namespace, assembly
// Assembly-CSharp): plain behaviour that the plug-in reads and drives, with what happened kept for the host.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;

public class Sound
{
    public int Plays;
    /// <summary>
    /// Plays nothing: the stub only counts the call in Plays, and the position and every volume and
    /// falloff argument are ignored.
    /// </summary>
    public void Play(Vector3 position, float volumeMultiplier = 1f, float falloffMultiplier = 1f,
        float offscreenVolumeMultiplier = 1f, float offscreenFalloffMultiplier = 1f) => Plays++;
}

public class PlayerAvatar : MonoBehaviour
{
    public string steamID;
    public bool isDisabled;
    public bool isLocal;
    public PlayerHealth playerHealth;
}

public class PlayerHealth : MonoBehaviour
{
    public enum Effect { None, Upgrade }
    public int health = 100;
    public int maxHealth = 100;
    public Sound upgradeOther = new Sound();
    /// <summary>Host side: the colours the player flashed in, in order.</summary>
    public readonly List<Color> Flashes = new List<Color>();
    public Effect materialEffect;

    public void Heal(int amount, bool effect = true)
    {
        health = Mathf.Min(maxHealth, health + amount);
        PlayerAvatar me = GetComponent<PlayerAvatar>();
        if (!effect || me == null || !me.isLocal || CameraGlitch.Instance == null) return;
        if (amount >= 25) CameraGlitch.Instance.PlayLongHeal();
        else CameraGlitch.Instance.PlayShortHeal();
    }

    public void Hurt(int damage) => health = Mathf.Max(0, health - damage);
    /// <summary>
    /// Changes no material: the stub only appends the colour to Flashes.
    /// </summary>
    public void SetMaterialSpecial(Color color) => Flashes.Add(color);
    public void MaterialEffectOverride(Effect effect) => materialEffect = effect;
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public PlayerAvatar playerAvatarScript;
    public float InputDisableTimer;
    private void Awake() => instance = this;
    private void Update() => InputDisableTimer = Mathf.Max(0f, InputDisableTimer - Time.deltaTime);
}

public class PlayerTumble : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
}

/// <summary>The local player's grab.</summary>
public class PhysGrabber : MonoBehaviour
{
    public static PhysGrabber instance;
    public bool grabbed;
    private PhysGrabObject grabbedPhysGrabObject;
    private void Awake() => instance = this;

    public void Grab(PhysGrabObject obj)
    {
        Release();
        grabbed = true;
        grabbedPhysGrabObject = obj;
        obj.grabbed = true;
        obj.lastPlayerGrabbing = GetComponent<PlayerAvatar>();
    }

    public void Release()
    {
        if (grabbedPhysGrabObject != null) grabbedPhysGrabObject.grabbed = false;
        grabbed = false;
        grabbedPhysGrabObject = null;
    }
}

public class ColorPresets
{
    public Color colorMain;
    public Color GetColorMain() => colorMain;
}

public class Item
{
    public string name;
    public ColorPresets colorPreset;
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();
    /// <summary>"playerUpgrade" + upgrade name -> steam id -> level.</summary>
    public Dictionary<string, Dictionary<string, int>> dictionaryOfDictionaries = new Dictionary<string, Dictionary<string, int>>();
    private void Awake() => instance = this;

    public int Level(string upgrade, string steamId)
        => dictionaryOfDictionaries.TryGetValue("playerUpgrade" + upgrade, out var d) && d.TryGetValue(steamId, out int v) ? v : 0;
}

public class PunManager : MonoBehaviour
{
    public static PunManager instance;
    private void Awake() => instance = this;

    /// <summary>Raises one player's upgrade level; known upgrades only.</summary>
    public void TesterUpgradeCommandRPC(string _steamID, string upgradeName, int upgradeNum)
    {
        if (!StatsManager.instance.dictionaryOfDictionaries.TryGetValue("playerUpgrade" + upgradeName, out var levels))
        {
            Debug.LogError("Unknown upgrade: " + upgradeName);
            return;
        }
        levels.TryGetValue(_steamID, out int have);
        levels[_steamID] = have + upgradeNum;
    }
}

public class StatsUI : MonoBehaviour
{
    public static StatsUI instance;
    public int Shown;
    private void Awake() => instance = this;
    public void Fetch() { }
    /// <summary>
    /// Shows nothing: the stub only counts the call in Shown.
    /// </summary>
    public void ShowStats() => Shown++;
}

public class CameraGlitch : MonoBehaviour
{
    public static CameraGlitch Instance;
    public GameObject ActiveParent;
    public int Upgrades, Heals;
    private void Awake() => Instance = this;

    private float _healStart, _healEnd;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayShortHeal() => PlayHeal(1f);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayLongHeal() => PlayHeal(2f);
    public void PlayUpgrade() => Upgrades++;

    // Each heal starts the green overlay anew; it is redrawn every frame while it fades out.
    private void PlayHeal(float seconds)
    {
        Heals++;
        _healStart = Time.time;
        _healEnd = Time.time + seconds;
        DrawHeal();
    }

    private void Update()
    {
        if (Time.time < _healEnd) DrawHeal();
    }

    private void DrawHeal()
    {
        float alpha = 0.5f * (_healEnd - Time.time) / (_healEnd - _healStart);
        foreach (Graphic g in ActiveParent.GetComponentsInChildren<Graphic>(true)) g.color = new Color(0.2f, 1f, 0.3f, alpha);
    }
}

public class CameraShake
{
    public int Shakes;
    /// <summary>
    /// Shakes no camera: the stub only counts the call, and strength, distances, position and time
    /// are ignored.
    /// </summary>
    public void ShakeDistance(float strength, float distanceMin, float distanceMax, Vector3 position, float time) => Shakes++;
}

public class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Start, Main, Outro, EndWait }
    public static GameDirector instance;
    public gameState currentState = gameState.Main;
    public CameraShake CameraImpact = new CameraShake();
    private void Awake() => instance = this;
}

public class InputManager : MonoBehaviour
{
    public static InputManager instance;
    public float disableAimingTimer;
    private void Awake() => instance = this;
    public void DisableAiming(float time) => disableAimingTimer = time;
    private void Update() => disableAimingTimer = Mathf.Max(0f, disableAimingTimer - Time.deltaTime);
}

/// <summary>The possessed chat: a line the player says on its own, in a colour.</summary>
public class ChatManager : MonoBehaviour
{
    public enum PossessChatID { None }
    public static ChatManager instance;
    /// <summary>Host side: every spoken line with its colour.</summary>
    public readonly List<(string Text, Color Color, float Time)> Spoken = new List<(string, Color, float)>();
    private readonly List<(string, Color)> _scheduled = new List<(string, Color)>();
    private float _possessedUntil = -1f;
    private void Awake() => instance = this;

    public bool StateIsPossessed() => Time.time < _possessedUntil;
    /// <summary>
    /// The priority is ignored; the stub only drops any lines still queued.
    /// </summary>
    public void PossessChatScheduleStart(int priority) => _scheduled.Clear();
    /// <summary>
    /// Only queues the text and colour: typing speed, delay, taxman chat, priority and language are
    /// ignored, and the callback is never called.
    /// </summary>
    public void PossessChat(PossessChatID id, string message, float typingSpeed, Color color, float delay = 0f,
        bool sendInTaxmanChat = false, int messagePriority = 0, Action eventExecutionAfterMessageIsDone = null, string language = "")
        => _scheduled.Add((message, color));

    public void PossessChatScheduleEnd()
    {
        foreach ((string text, Color color) in _scheduled)
        {
            Spoken.Add((text, color, Time.time));
            Console.WriteLine($"[chat] {text} (#{ColorUtility.ToHtmlStringRGB(color)})");
            _possessedUntil = Mathf.Max(Time.time, _possessedUntil) + 1f + text.Length * 0.04f;
        }
        _scheduled.Clear();
    }
}

public static class SemiFunc
{
    public static bool IsMultiplayer() => GameManager.instance != null && GameManager.instance.gameMode == 1;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;
    public static bool MenuLevel() => RunManager.instance != null && RunManager.instance.levelCurrent == RunManager.instance.levelMainMenu;
    public static bool RunIsLevel() => RunManager.instance != null && RunManager.instance.levels.Contains(RunManager.instance.levelCurrent);
    public static LayerMask LayerMaskGetPhysGrabObject() => LayerMask.GetMask("PhysGrabObject");
    public static string PlayerGetSteamID(PlayerAvatar player) => player.steamID;
    public static List<PlayerAvatar> PlayerGetAll() => new List<PlayerAvatar>(UnityEngine.Object.FindObjectsByType<PlayerAvatar>(FindObjectsSortMode.None));

    public static PlayerAvatar PlayerAvatarLocal()
    {
        foreach (PlayerAvatar p in PlayerGetAll()) if (p.isLocal) return p;
        return null;
    }
}
