// Stand-in for the game itself (its classes live in the global namespace, as in the game): network
// objects (ZDO, ZDOMan, ZNetView, ZNetScene), creatures (Character, Player, MonsterAI, SEMan, HitData,
// CharacterDrop, Ragdoll), raids, terrain (ZoneSystem), items (ObjectDB) and the two GUIs WaveLab borrows
// from. Plain: creatures do not walk or fight by themselves, nothing is drawn or saved.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public record struct Vector2i(int x, int y);

public record struct ZDOID(long UserID, uint ID) { public static readonly ZDOID None = default; }

public static class ZDOVars
{
    public static readonly int s_dead = ZDO.Hash("dead"), s_health = ZDO.Hash("health"), s_maxHealth = ZDO.Hash("max_health"), s_level = ZDO.Hash("level"), s_huntPlayer = ZDO.Hash("huntplayer");
}

/// <summary>A networked object's data: named values, position, rotation, prefab and owner.</summary>
public sealed class ZDO
{
    public ZDOID m_uid;
    public bool Persistent = true;
    private long owner;
    private int prefab;
    private Vector3 position;
    private Quaternion rotation = Quaternion.identity;
    private readonly Dictionary<int, object> values = new Dictionary<int, object>();
    /// <summary>A stable hash of a name (FNV-1a), the same in every process.</summary>
    public static int Hash(string text) { uint h = 2166136261; foreach (char c in text) h = (h ^ c) * 16777619; return (int)h; }
    private T Get<T>(int hash, T fallback) => values.TryGetValue(hash, out object v) && v is T t ? t : fallback;
    public bool GetBool(string name, bool fallback = false) => Get(Hash(name), fallback);
    public bool GetBool(int hash, bool fallback = false) => Get(hash, fallback);
    public float GetFloat(string name, float fallback = 0) => Get(Hash(name), fallback);
    public float GetFloat(int hash, float fallback = 0) => Get(hash, fallback);
    public int GetInt(string name, int fallback = 0) => Get(Hash(name), fallback);
    public int GetInt(int hash, int fallback = 0) => Get(hash, fallback);
    public void Set(string name, bool value) => values[Hash(name)] = value;
    public void Set(string name, float value) => values[Hash(name)] = value;
    public void Set(string name, int value) => values[Hash(name)] = value;
    public void Set(int hash, bool value) => values[hash] = value;
    public void Set(int hash, float value) => values[hash] = value;
    public void Set(int hash, int value) => values[hash] = value;
    public int GetPrefab() => prefab;
    public void SetPrefab(int hash) => prefab = hash;
    public Vector3 GetPosition() => position;
    public void SetPosition(Vector3 value) => position = value;
    public Quaternion GetRotation() => rotation;
    public void SetRotation(Quaternion value) => rotation = value;
    public void SetOwner(long uid) => owner = uid;
    public bool IsOwner() => owner == ZDOMan.GetSessionID();
}

public sealed class ZDOMan
{
    public static ZDOMan instance;
    private static readonly long sessionID = new System.Random().NextInt64(1, long.MaxValue);
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint nextID = 1;
    public ZDOMan() { instance = this; }
    public static long GetSessionID() => sessionID;
    public ZDO CreateNewZDO(Vector3 position, int prefab) => CreateNewZDO(new ZDOID(sessionID, nextID++), position, prefab);
    public ZDO CreateNewZDO(ZDOID id, Vector3 position, int prefab)
    {
        ZDO zdo = new ZDO { m_uid = id }; zdo.SetPosition(position); zdo.SetPrefab(prefab); zdo.SetOwner(sessionID); return m_objectsByID[id] = zdo;
    }
    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    /// <summary>Only the owner may destroy a ZDO; its object goes with it.</summary>
    public void DestroyZDO(ZDO zdo)
    {
        if (!zdo.IsOwner() || !m_objectsByID.Remove(zdo.m_uid)) return;
        ZNetScene.instance?.OnZDODestroyed(zdo);
    }
}

public sealed class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;
    private void Awake()
    {
        // Every view here makes a new ZDO, hashing the name cut before any "(", so "Mob(Clone)"
        // hashes as "Mob". The game instead hands a view being loaded the existing ZDO it comes
        // from.
        string prefab = gameObject.name.Split('(')[0];
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, ZDO.Hash(prefab)); m_zdo.SetRotation(transform.rotation); ZNetScene.instance.AddInstance(m_zdo, this);
    }
    private void Update() { m_zdo?.SetPosition(transform.position); m_zdo?.SetRotation(transform.rotation); }
    private void OnDestroy() { if (m_zdo != null) ZNetScene.instance?.RemoveInstance(m_zdo); }
    public ZDO GetZDO() => m_zdo;
}

public sealed class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public readonly List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<ZDOID, ZNetView> m_instances = new Dictionary<ZDOID, ZNetView>();
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p.name == name);
    public GameObject GetPrefab(int hash) => m_prefabs.FirstOrDefault(p => ZDO.Hash(p.name) == hash);
    public GameObject FindInstance(ZDOID id) => m_instances.TryGetValue(id, out ZNetView view) ? view.gameObject : null;
    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo.m_uid] = view;
    internal void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo.m_uid);
    internal void OnZDODestroyed(ZDO zdo) { if (m_instances.Remove(zdo.m_uid, out ZNetView view)) UnityEngine.Object.Destroy(view.gameObject); }
    /// <summary>Destroys a networked object through its ZDO.</summary>
    public void Destroy(GameObject go) { ZDO zdo = go.GetComponent<ZNetView>()?.GetZDO(); if (zdo != null) ZDOMan.instance.DestroyZDO(zdo); else UnityEngine.Object.Destroy(go); }
}

public static class Skills { public enum SkillType { None, Swords, Unarmed } }

public sealed class HitData
{
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce;
        public void Modify(float multiplier) { m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; }
        /// <summary>
        /// This stub sums only its four types; the game's DamageTypes also carries chop, pickaxe,
        /// fire, frost, lightning, poison and spirit and counts them in the total.
        /// </summary>
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce;
    }
    public DamageTypes m_damage;
}

/// <summary>Status effects of a character; the stand-in has none to apply.</summary>
public sealed class SEMan
{
    private readonly Character m_character;
    public SEMan(Character character) { m_character = character; }
    /// <summary>Runs when the character attacks, before the hit lands.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { }
}

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss }
    public Faction m_faction;
    public bool m_boss;
    public float m_health = 10, m_speed = 2, m_walkSpeed = 1.6f, m_runSpeed = 5, m_swimSpeed = 2, m_attackDamage = 10;
    public GameObject m_ragdoll;
    protected ZNetView m_nview;
    protected SEMan m_seman;
    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>(); m_seman = new SEMan(this);
        if (m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth) <= 0) { SetMaxHealth(m_health); SetHealth(m_health); }
    }
    /// <summary>The game's own start-up work is not modelled; WaveLab patches this method.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
    protected ZDO Data => m_nview.GetZDO();
    public ZDOID GetZDOID() => Data.m_uid;
    public bool IsBoss() => m_boss;
    public int GetLevel() => Data.GetInt(ZDOVars.s_level, 1);
    /// <summary>Max health is the base health times the level.</summary>
    public void SetLevel(int level) { Data.Set(ZDOVars.s_level, level); SetMaxHealth(m_health * level); }
    public float GetMaxHealth() => Data.GetFloat(ZDOVars.s_maxHealth, m_health);
    public void SetMaxHealth(float health) { Data.Set(ZDOVars.s_maxHealth, health); if (GetHealth() > health) SetHealth(health); }
    public float GetHealth() => Data.GetFloat(ZDOVars.s_health, GetMaxHealth());
    public void SetHealth(float health) => Data.Set(ZDOVars.s_health, Math.Max(0, health));
    public bool IsDead() => Data.GetBool(ZDOVars.s_dead) || GetHealth() <= 0;
    public void Damage(HitData hit)
    {
        if (IsDead()) return;
        // This stub takes the summed damage straight off health. The game's Character.Damage goes
        // to the object's owner by RPC and applies resistances and other modifiers first.
        float damage = hit.m_damage.GetTotalDamage(); SetHealth(GetHealth() - damage);
        Console.WriteLine("[game] " + gameObject.name + " takes " + damage.ToString("0.##") + " damage, health " + GetHealth().ToString("0.##"));
        if (GetHealth() <= 0) OnDeath();
    }
    /// <summary>One strike: status effects modify the hit, then it lands.</summary>
    public void Attack(Character target)
    {
        HitData hit = new HitData(); hit.m_damage.m_slash = m_attackDamage;
        m_seman.ModifyAttack(Skills.SkillType.Unarmed, ref hit); target.Damage(hit);
    }
    /// <summary>The ragdoll may take the drops; otherwise they fall now.</summary>
    protected virtual void OnDeath()
    {
        Data.Set(ZDOVars.s_dead, true); Console.WriteLine("[game] " + gameObject.name + " died at " + transform.position);
        CharacterDrop drop = GetComponent<CharacterDrop>();
        if (m_ragdoll != null) UnityEngine.Object.Instantiate(m_ragdoll, transform.position, transform.rotation).GetComponent<Ragdoll>().Setup(Vector3.zero, 0, 0, 0, drop);
        if (drop != null && drop.m_dropsEnabled) CharacterDrop.DropItems(drop.GenerateDropList(), transform.position);
        ZNetScene.instance.Destroy(gameObject);
    }
}

public sealed class Player : Character
{
    public static Player m_localPlayer;
    internal static readonly List<Player> s_players = new List<Player>();
    protected override void Awake() { base.Awake(); s_players.Add(this); }
    private void OnDestroy() { s_players.Remove(this); if (m_localPlayer == this) m_localPlayer = null; }
    /// <summary>
    /// This stub only marks the player dead; in the game, death also leaves a tombstone holding the
    /// player's items.
    /// </summary>
    protected override void OnDeath() { Data.Set(ZDOVars.s_dead, true); Console.WriteLine("[game] the player died"); }
    /// <summary>Where the living players stand: local ones, and those of the server's peers.</summary>
    internal static IEnumerable<Vector3> Positions() =>
        s_players.Select(p => p.transform.position).Concat(ZNet.instance?.IsServer() == true ? ZNet.instance.GetPeers().Where(p => p.IsReady()).Select(p => p.m_refPos) : Enumerable.Empty<Vector3>());
}

public class BaseAI : MonoBehaviour
{
    protected bool m_huntPlayer, m_alerted;
    protected ZDOID m_targetInfo;
    public void SetHuntPlayer(bool hunt) => m_huntPlayer = hunt;
    public bool HuntPlayer() => m_huntPlayer;
    public bool IsAlerted() => m_alerted;
    private void SetAlerted(bool alert) => m_alerted = alert;
    private void SetTargetInfo(ZDOID id) => m_targetInfo = id;
}

public sealed class MonsterAI : BaseAI
{
    private Character m_targetCreature;
    public void SetTarget(Character target) => m_targetCreature = target;
    public Character GetTargetCreature() => m_targetCreature;
}

public sealed class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public sealed class Drop { public GameObject m_prefab; public int m_amountMin = 1, m_amountMax = 1; public float m_chance = 1; }
    public List<Drop> m_drops = new List<Drop>();
    public bool m_dropsEnabled = true;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        List<KeyValuePair<GameObject, int>> result = new List<KeyValuePair<GameObject, int>>();
        foreach (Drop drop in m_drops) if (UnityEngine.Random.value <= drop.m_chance) result.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax + 1)));
        return result;
    }
    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 position)
    {
        foreach (KeyValuePair<GameObject, int> item in drops) Console.WriteLine("[game] drop " + item.Key.name + " x" + item.Value + " at " + position);
    }
}

/// <summary>The body left at death; when it has taken the drops it drops them as it despawns.</summary>
public sealed class Ragdoll : MonoBehaviour
{
    public bool m_dropItems = true;
    public float m_ttl = 3;
    private List<KeyValuePair<GameObject, int>> m_drops;
    private float age;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Vector3 velocity, float hue, float saturation, float value, CharacterDrop characterDrop)
    {
        if (!m_dropItems || characterDrop == null) return;
        characterDrop.m_dropsEnabled = false; m_drops = characterDrop.GenerateDropList();
    }
    private void Update()
    {
        if ((age += Time.deltaTime) < m_ttl) return;
        if (m_drops != null) CharacterDrop.DropItems(m_drops, transform.position);
        m_drops = null; enabled = false; UnityEngine.Object.Destroy(gameObject);
    }
}

/// <summary>Starts a raid near a player at a fixed interval of game time, on the server.</summary>
public sealed class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    public float m_eventInterval = 60;
    private float timer;
    private void Awake() => instance = this;
    private void Update() => UpdateRandomEvent(Time.deltaTime);
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRandomEvent(float dt)
    {
        if (ZNet.instance?.IsServer() != true || (timer += dt) < m_eventInterval) return;
        timer = 0; Vector3[] players = Player.Positions().ToArray();
        // A raid here is only this printed line and nothing spawns, whereas a game raid brings
        // creatures near the player. There is no chance roll either, so one starts every interval
        // while any player position is known.
        if (players.Length > 0) Console.WriteLine("[game] raid army_eikthyr starts near the player at " + players[new System.Random().Next(players.Length)]);
    }
}

/// <summary>Terrain from a fixed height function: hills, a lake east of the start, a cliff and plateau to the west.</summary>
public sealed class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30;
    private readonly HashSet<Vector2i> near = new HashSet<Vector2i>(), poked = new HashSet<Vector2i>();
    private void Awake() { instance = this; Update(); }
    /// <summary>The zones round players are loaded.</summary>
    private void Update()
    {
        near.Clear();
        foreach (Vector2i zone in Player.Positions().Select(GetZone)) for (int x = -1; x <= 1; x++) for (int y = -1; y <= 1; y++) near.Add(new Vector2i(zone.x + x, zone.y + y));
    }
    public static Vector2i GetZone(Vector3 point) => new Vector2i((int)Math.Floor((point.x + 32) / 64), (int)Math.Floor((point.z + 32) / 64));
    private void PokeLocalZone(Vector2i zone) => poked.Add(zone);
    public bool IsZoneLoaded(Vector2i zone) => near.Contains(zone) || poked.Contains(zone);
    /// <summary>Known only in loaded zones.</summary>
    public bool GetGroundHeight(Vector3 point, out float height) { height = GetGroundHeight(point); return IsZoneLoaded(GetZone(point)); }
    public float GetGroundHeight(Vector3 p)
    {
        double hills = 6 * Math.Sin(p.x / 37) * Math.Cos(p.z / 29), lake = 25 * Math.Exp(-((p.x - 90) * (p.x - 90) + (p.z - 10) * (p.z - 10)) / 1500.0), cliff = Math.Clamp((-60 - p.x) * 2.5, 0, 40);
        return (float)(40 + hills - lake + cliff);
    }
}

public sealed class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public readonly List<GameObject> m_items = new List<GameObject>();
    private void Awake() => instance = this;
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);
}

/// <summary>The inventory window: a recipe caption and the crafting panel under its root.</summary>
public sealed class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    private TMP_Text m_recipeName;
    private RectTransform m_crafting;
    private bool visible;
    private void Awake()
    {
        instance = this;
        m_crafting = new GameObject("Crafting", typeof(RectTransform)) { layer = gameObject.layer }.GetComponent<RectTransform>(); m_crafting.SetParent(transform, false);
        m_recipeName = new GameObject("RecipeName", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>(); m_recipeName.transform.SetParent(m_crafting, false);
        m_recipeName.font = new TMP_FontAsset { name = "Norse", material = new Material { name = "Norse Material" } };
    }
    public static bool IsVisible() => instance != null && instance.visible;
    public void Show() => visible = true;
    public void Hide() => visible = false;
}

/// <summary>The trader's window, hidden, with its buy button.</summary>
public sealed class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    private Button m_buyButton;
    private void Awake()
    {
        instance = this;
        GameObject root = new GameObject("Store", typeof(RectTransform)); root.transform.SetParent(transform, false); root.SetActive(false);
        GameObject buy = new GameObject("BuyButton", typeof(RectTransform), typeof(Image), typeof(Button)); buy.transform.SetParent(root.transform, false);
        m_buyButton = buy.GetComponent<Button>(); m_buyButton.targetGraphic = buy.GetComponent<Image>();
        GameObject caption = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI)); caption.transform.SetParent(buy.transform, false);
        caption.GetComponent<TMP_Text>().text = "Купить";
    }
}
