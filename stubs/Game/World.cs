// Stand-in for the game's run, level generation and valuables (global namespace, assembly Assembly-CSharp):
// a run with a main-menu level and levels, generated valuable volumes filled from the level's presets, and
// the small potion that breaks into a heal cloud. Plain behaviour, enough for the plug-in's jobs.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class PrefabRef
{
    public string PrefabName;
    public string ResourcePath;
    public GameObject Prefab => Resources.Load<GameObject>(ResourcePath);
    public bool IsValid() => !string.IsNullOrEmpty(ResourcePath) && Prefab != null;
}

public class LevelValuables
{
    public List<PrefabRef> tiny = new List<PrefabRef>(), small = new List<PrefabRef>(), medium = new List<PrefabRef>(),
        big = new List<PrefabRef>(), wide = new List<PrefabRef>(), tall = new List<PrefabRef>(), veryTall = new List<PrefabRef>();
}

public class Level
{
    public string NarrativeName;
    public List<LevelValuables> ValuablePresets = new List<LevelValuables>();
}

public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    /// <summary>0 singleplayer, 1 multiplayer.</summary>
    public int gameMode;
    private void Awake() => instance = this;
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public Level levelMainMenu, levelCurrent;
    public List<Level> levels = new List<Level>();
    private void Awake() => instance = this;
}

public class ValuableVolume : MonoBehaviour
{
    public enum Type { Tiny, Small, Medium, Big, Wide, Tall, VeryTall }
    public Type VolumeType;

    /// <summary>The colliders inside the spot's box on the given layers.</summary>
    public Collider[] OverlapBoxCheck(int layerMask)
        => Physics.OverlapBox(transform.position, Vector3.one * 0.25f, transform.rotation, layerMask, QueryTriggerInteraction.Ignore);
}

public class ValuableObject : MonoBehaviour
{
    public float dollarValueCurrent;
    public void DollarValueSetLogic() => dollarValueCurrent = Random.Range(100f, 1000f);
}

public class ValuableDirector : MonoBehaviour
{
    public static ValuableDirector instance;
    private void Awake() => instance = this;

    /// <summary>Spawns one valuable in a volume: across the network as a room object in multiplayer.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ValuableObject SpawnValuable(PrefabRef _valuable, ValuableVolume _volume)
    {
        Transform at = _volume.transform;
        GameObject go = SemiFunc.IsMultiplayer()
            ? PhotonNetwork.InstantiateRoomObject(_valuable.ResourcePath, at.position, at.rotation)
            : Object.Instantiate(_valuable.Prefab, at.position, at.rotation);
        ValuableObject v = go.GetComponent<ValuableObject>();
        v.DollarValueSetLogic();
        return v;
    }
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public Level Level;
    public bool Generated;
    /// <summary>Spots made per size, and how many of them the game fills.</summary>
    public static readonly (ValuableVolume.Type Type, int Spots, int Filled)[] Layout =
    {
        (ValuableVolume.Type.Tiny, 8, 4), (ValuableVolume.Type.Small, 6, 3), (ValuableVolume.Type.Medium, 4, 3)
    };

    private void Awake() => Instance = this;

    /// <summary>Makes the level's valuable volumes and has the director fill them from the presets.</summary>
    public void Generate()
    {
        int n = 0;
        foreach ((ValuableVolume.Type type, int spots, int filled) in Layout)
        {
            for (int i = 0; i < spots; i++, n++)
            {
                GameObject go = new GameObject("Valuable Volume " + type);
                go.transform.position = new Vector3(n * 2f, 0f, 10f);
                ValuableVolume vol = go.AddComponent<ValuableVolume>();
                vol.VolumeType = type;
                List<PrefabRef> pool = Presets(type);
                if (i < filled && pool.Count > 0)
                    ValuableDirector.instance.SpawnValuable(pool[Random.Range(0, pool.Count)], vol);
            }
        }
        Generated = true;
    }

    private List<PrefabRef> Presets(ValuableVolume.Type type)
    {
        List<PrefabRef> all = new List<PrefabRef>();
        foreach (LevelValuables lv in Level.ValuablePresets)
            all.AddRange(type == ValuableVolume.Type.Tiny ? lv.tiny : type == ValuableVolume.Type.Small ? lv.small : lv.medium);
        return all;
    }
}

public class PhysGrabObject : MonoBehaviour
{
    public bool grabbed;
    public PlayerAvatar lastPlayerGrabbing;
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public bool playerHurtDisable;

    /// <summary>A hard hit on a player: hurts them unless playerHurtDisable, then a potion breaks.</summary>
    public void ImpactPlayer(PlayerAvatar player)
    {
        if (player != null && !playerHurtDisable) player.playerHealth.Hurt(10);
        ValuableSmallPotion potion = GetComponent<ValuableSmallPotion>();
        if (potion != null) potion.PotionBreak();
    }
}

public class ValuableSmallPotion : MonoBehaviour
{
    public ParticleSystem[] breakParticles;
    public GameObject healAura;
    public int healthPool;

    /// <summary>Plays the break particles, leaves the heal cloud with the pool where it broke and removes the potion.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PotionBreak()
    {
        foreach (ParticleSystem ps in breakParticles)
        {
            ps.transform.SetParent(null);
            ps.Play();
        }
        if (healAura != null)
        {
            healAura.transform.SetParent(null);
            healAura.GetComponent<EnemyTickHealAura>().healthPool = healthPool;
            healAura.SetActive(true);
        }
        Object.Destroy(gameObject);
    }
}

public class EnemyTickHealAura : MonoBehaviour
{
    public int healthPool;
    public float healDelay = 0.5f;
    public float totalDuration = 2f;
    public bool durationBonusApplied;
    private float _age, _nextHeal;

    private void Update()
    {
        if (!durationBonusApplied)
        {
            durationBonusApplied = true;
            totalDuration += 0.5f;
        }
        _age += Time.deltaTime;
        if (_age > totalDuration)
        {
            Object.Destroy(gameObject);
            return;
        }
        if (_age < _nextHeal || healthPool <= 0) return;
        _nextHeal = _age + healDelay;
        float radius = GetComponent<SphereCollider>().radius * Mathf.Abs(transform.lossyScale.x);
        foreach (PlayerAvatar p in SemiFunc.PlayerGetAll())
        {
            PlayerHealth h = p.playerHealth;
            if (p.isDisabled || healthPool <= 0 || h.health >= h.maxHealth) continue;
            if (Vector3.Distance(p.transform.position, transform.position) > radius) continue;
            int amount = Mathf.Min(10, healthPool);
            healthPool -= amount;
            h.Heal(amount);
        }
    }
}
