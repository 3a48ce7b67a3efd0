// Stand-in for the game starting up: the host side that makes the managers, the valuable prefabs, the
// players and a run's levels, as the game's own scenes would. Used by the example and the tests only.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class GameHost
{
    public const string PotionPath = "Valuables/Tiny/Valuable Small Potion";
    public static readonly string[] UpgradeNames =
    {
        "Health", "Stamina", "ExtraJump", "MapPlayerCount", "Launch", "TumbleClimb", "DeathHeadBattery",
        "TumbleWings", "Speed", "CrouchRest", "Strength", "Throw", "Range"
    };
    /// <summary>The shop's upgrade items, named as the game names its assets, in UpgradeNames order.</summary>
    public static readonly string[] UpgradeItems =
    {
        "Item Upgrade Player Health", "Item Upgrade Player Energy", "Item Upgrade Player Extra Jump",
        "Item Upgrade Map Player Count", "Item Upgrade Player Tumble Launch", "Item Upgrade Player Tumble Climb",
        "Item Upgrade Death Head Battery", "Item Upgrade Player Tumble Wings", "Item Upgrade Player Sprint Speed",
        "Item Upgrade Player Crouch Rest", "Item Upgrade Player Grab Strength", "Item Upgrade Player Grab Throw",
        "Item Upgrade Player Grab Range"
    };

    private static Level _mainMenu, _wizard, _manor;
    // The run's levels are assets: they exist before any run boots.
    public static Level MainMenu { get { MakePrefabs(); return _mainMenu; } }
    public static Level Wizard { get { MakePrefabs(); return _wizard; } }
    public static Level Manor { get { MakePrefabs(); return _manor; } }
    private static readonly Color Green = new Color(0.25f, 0.95f, 0.35f, 0.8f);

    /// <summary>A fresh scene with the game's managers and the run's levels, at the main menu.</summary>
    public static void Boot(bool multiplayer = false)
    {
        SceneManager.LoadScene("Main");
        MakePrefabs();
        GameObject managers = new GameObject("Managers");
        managers.AddComponent<GameManager>().gameMode = multiplayer ? 1 : 0;
        RunManager run = managers.AddComponent<RunManager>();
        run.levelMainMenu = MainMenu;
        run.levels = new List<Level> { Wizard, Manor };
        run.levelCurrent = MainMenu;
        managers.AddComponent<StatsManager>();
        managers.AddComponent<PunManager>().gameObject.AddComponent<PhotonView>().ViewID = 1;
        managers.AddComponent<ValuableDirector>();
        managers.AddComponent<GameDirector>();
        managers.AddComponent<InputManager>();
        managers.AddComponent<StatsUI>();
        managers.AddComponent<ChatManager>();
        foreach (string n in UpgradeNames) StatsManager.instance.dictionaryOfDictionaries["playerUpgrade" + n] = new Dictionary<string, int>();
        for (int i = 0; i < UpgradeItems.Length; i++) AddItem(UpgradeItems[i], Color.HSVToRGB(i / 13f + 0.02f, 0.7f, 0.9f));
        AddItem("Item Health Pack Small", Color.white);
        AddItem("Item Gun Handgun", Color.black);

        GameObject glitch = new GameObject("Camera Glitch");
        CameraGlitch cg = glitch.AddComponent<CameraGlitch>();
        cg.ActiveParent = new GameObject("Active");
        cg.ActiveParent.transform.SetParent(glitch.transform);
        foreach (string part in new[] { "Overlay", "Flash" })
        {
            GameObject g = new GameObject(part);
            g.transform.SetParent(cg.ActiveParent.transform);
            g.AddComponent<Image>().color = Green;
        }
    }

    public static void AddItem(string name, Color color)
        => StatsManager.instance.itemDictionary[name] = new Item { name = name, colorPreset = new ColorPresets { colorMain = color } };

    /// <summary>Enters a level and generates it. Players are added by AddPlayer.</summary>
    public static LevelGenerator StartLevel(Level level)
    {
        RunManager.instance.levelCurrent = level;
        LevelGenerator gen = new GameObject("Level Generator").AddComponent<LevelGenerator>();
        gen.Level = level;
        gen.Generate();
        return gen;
    }

    /// <summary>A player standing at a position: a Player-tagged collider on the Player layer, health and a view.</summary>
    public static PlayerAvatar AddPlayer(string steamId, Vector3 position, bool local, int actor = 1)
    {
        GameObject go = new GameObject("Player " + steamId);
        go.transform.position = position;
        PhotonView view = go.AddComponent<PhotonView>();
        view.ViewID = actor * 1000 + 1;
        view.OwnerActorNr = actor;
        PlayerAvatar avatar = go.AddComponent<PlayerAvatar>();
        avatar.steamID = steamId;
        avatar.isLocal = local;
        avatar.playerHealth = go.AddComponent<PlayerHealth>();
        GameObject body = new GameObject("Collision");
        body.transform.SetParent(go.transform);
        body.transform.localPosition = new Vector3(0f, 0.9f, 0f);
        body.tag = "Player";
        body.layer = LayerMask.NameToLayer("Player");
        CapsuleCollider capsule = body.AddComponent<CapsuleCollider>();
        capsule.radius = 0.4f;
        capsule.height = 1.8f;
        GameObject tumble = new GameObject("Tumble");
        tumble.transform.SetParent(go.transform);
        tumble.AddComponent<PlayerTumble>().playerAvatar = avatar;
        if (local)
        {
            go.AddComponent<PlayerController>().playerAvatarScript = avatar;
            go.AddComponent<PhysGrabber>();
        }
        return avatar;
    }

    private static void MakePrefabs()
    {
        if (_mainMenu != null) return;
        _mainMenu = new Level { NarrativeName = "Main Menu" };
        LevelValuables wizard = new LevelValuables(), manor = new LevelValuables();
        wizard.tiny.Add(Valuable(PotionPath, true, 0.2f));
        foreach ((string name, float size, List<PrefabRef> a, List<PrefabRef> b) in new[]
        {
            ("Valuables/Tiny/Valuable Pocket Watch", 0.2f, wizard.tiny, manor.tiny), ("Valuables/Tiny/Valuable Ring", 0.15f, wizard.tiny, manor.tiny),
            ("Valuables/Small/Valuable Vase", 0.4f, wizard.small, manor.small), ("Valuables/Small/Valuable Lamp", 0.4f, wizard.small, manor.small),
            ("Valuables/Medium/Valuable Globe", 0.7f, wizard.medium, manor.medium)
        })
        {
            PrefabRef r = Valuable(name, false, size);
            a.Add(r);
            b.Add(r);
        }
        _wizard = new Level { NarrativeName = "Wizard", ValuablePresets = { wizard } };
        _manor = new Level { NarrativeName = "Manor", ValuablePresets = { manor } };
    }

    private static PrefabRef Valuable(string path, bool potion, float size)
    {
        string name = path.Substring(path.LastIndexOf('/') + 1);
        GameObject go = GameObject.CreatePrefab(name);
        go.layer = LayerMask.NameToLayer("PhysGrabObject");
        go.AddComponent<BoxCollider>().size = Vector3.one * size;
        go.AddComponent<PhotonView>();
        go.AddComponent<PhysGrabObject>();
        go.AddComponent<PhysGrabObjectImpactDetector>();
        go.AddComponent<ValuableObject>();
        if (potion) MakePotion(go);
        Resources.Register(path, go);
        return new PrefabRef { PrefabName = name, ResourcePath = path };
    }

    // Green glass with a cork, a green glow, green break particles and the heal cloud it leaves.
    private static void MakePotion(GameObject go)
    {
        Material glass = new Material(Shader.Find("Standard")) { name = "Potion Glass" };
        glass.SetColor("_Color", Green);
        glass.SetColor("_EmissionColor", new Color(0f, 2f, 0.5f));
        Material cork = new Material(Shader.Find("Standard")) { name = "Potion Cork" };
        cork.SetColor("_Color", new Color(0.55f, 0.35f, 0.2f));
        go.AddComponent<MeshRenderer>().sharedMaterials = new[] { glass, cork };
        go.AddComponent<Light>().color = Green;

        ValuableSmallPotion potion = go.AddComponent<ValuableSmallPotion>();
        potion.breakParticles = new[] { Particles("Break Particles", go.transform) };

        potion.healAura = Child("Heal Aura", go.transform);
        potion.healAura.transform.localScale = Vector3.one * 8f;
        potion.healAura.AddComponent<SphereCollider>().radius = 0.5f;
        potion.healAura.AddComponent<EnemyTickHealAura>();
        Particles("Heal Cloud", potion.healAura.transform);
        potion.healAura.SetActive(false);
    }

    private static GameObject Child(string name, Transform parent)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        return go;
    }

    private static ParticleSystem Particles(string name, Transform parent)
    {
        GameObject go = Child(name, parent);
        ParticleSystem ps = go.AddComponent<ParticleSystem>();
        ParticleSystem.MainModule main = ps.main;
        main.startColor = new ParticleSystem.MinMaxGradient(Green);
        ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
        col.enabled = true;
        Gradient g = new Gradient();
        g.SetKeys(new[] { new GradientColorKey(Green, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
        col.color = new ParticleSystem.MinMaxGradient(g);
        Material m = new Material(Shader.Find("Particles/Standard Unlit")) { name = name + " Material" };
        m.SetColor("_TintColor", Green);
        go.AddComponent<ParticleSystemRenderer>().sharedMaterial = m;
        return ps;
    }
}
