// Stand-in for the game's world data and start-up: the managers, a creature prefab for every name in
// WaveLab's default pool and presets, one boss, an animal and the player, Coins and a few drop items,
// some solid rocks and a house, the GUI, and the local player.
using System;
using System.Linq;
using UnityEngine;
using static Character.Faction;

public static class WorldData
{
    /// <summary>Name, faction, base health, run speed, the item it drops.</summary>
    private static readonly (string name, Character.Faction faction, float health, float run, string drop)[] creatures =
    {
        ("Greyling", ForestMonsters, 20, 5, "Resin"), ("Neck", ForestMonsters, 15, 5, "Resin"), ("Greydwarf", ForestMonsters, 40, 5, "Resin"),
        ("Greydwarf_Shaman", ForestMonsters, 60, 5, "Resin"), ("Greydwarf_Elite", ForestMonsters, 150, 5, "Resin"), ("Troll", ForestMonsters, 600, 7, "Resin"),
        ("Skeleton", Undead, 40, 5, "BoneFragments"), ("Draugr", Undead, 100, 5, "BoneFragments"), ("Draugr_Elite", Undead, 200, 5, "BoneFragments"), ("Abomination", Undead, 800, 4, "BoneFragments"),
        ("Wolf", MountainMonsters, 80, 8, "WolfPelt"), ("Fenring", MountainMonsters, 150, 8, "WolfPelt"), ("StoneGolem", MountainMonsters, 1000, 4, "WolfPelt"),
        ("Goblin", PlainsMonsters, 175, 6, "BlackMetalScrap"), ("Deathsquito", PlainsMonsters, 10, 9, "BlackMetalScrap"), ("GoblinShaman", PlainsMonsters, 100, 5, "BlackMetalScrap"), ("GoblinBrute", PlainsMonsters, 800, 5, "BlackMetalScrap"),
        ("Seeker", Demon, 160, 7, "Carapace"), ("Tick", Demon, 30, 6, "Carapace"), ("SeekerBrute", Demon, 1000, 6, "Carapace"),
        ("Charred_Melee", Demon, 400, 5, "BoneFragments"), ("Charred_Archer", Demon, 300, 5, "BoneFragments"), ("Morgen", Demon, 2500, 6, "BoneFragments"),
        ("Eikthyr", Boss, 500, 6, "HardAntler")
    };

    /// <summary>Builds the managers, prefabs and GUI of a new world; returns the GUI root.</summary>
    public static GameObject Create()
    {
        new ZDOMan();
        GameObject main = new GameObject("_GameMain", typeof(ZNetScene), typeof(ObjectDB), typeof(ZoneSystem), typeof(RandEventSystem));
        foreach (string item in new[] { "Coins", "Resin", "BoneFragments", "WolfPelt", "BlackMetalScrap", "Carapace", "HardAntler", "DeerHide" }) ObjectDB.instance.m_items.Add(Prefab(item));
        GameObject ragdoll = Prefab("Ragdoll", typeof(Ragdoll));
        foreach (var c in creatures) ZNetScene.instance.m_prefabs.Add(Creature(c.name, c.faction, c.health, c.run, c.drop, ragdoll, typeof(MonsterAI)));
        ZNetScene.instance.m_prefabs.Add(Creature("Deer", AnimalsVeg, 20, 9, "DeerHide", ragdoll, typeof(BaseAI)));
        ZNetScene.instance.m_prefabs.Add(Prefab("Player", typeof(ZNetView), typeof(Player)));
        ZNetScene.instance.m_prefabs.AddRange(ObjectDB.instance.m_items);
        ZNetScene.instance.m_prefabs.Single(p => p.name == "Eikthyr").GetComponent<Character>().m_boss = true;
        foreach ((float x, float z, float radius, string layer) in new[] { (0f, 45f, 3f, "static_solid"), (12f, 50f, 3f, "static_solid"), (-30f, -40f, 6f, "piece") })
        {
            GameObject solid = new GameObject(layer == "piece" ? "house" : "rock", typeof(SphereCollider)) { layer = LayerMask.NameToLayer(layer) };
            solid.transform.position = new Vector3(x, ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0, z)), z); solid.GetComponent<SphereCollider>().radius = radius;
        }
        return new GameObject("GUI", typeof(RectTransform), typeof(InventoryGui), typeof(StoreGui)) { layer = LayerMask.NameToLayer("UI") };
    }

    /// <summary>The local player, standing on the ground at x, z.</summary>
    public static Player SpawnPlayer(float x, float z)
    {
        GameObject go = new GameObject("Player", typeof(ZNetView), typeof(Player));
        go.transform.position = new Vector3(x, ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0, z)), z);
        Player player = go.GetComponent<Player>(); player.m_health = 100; player.m_faction = Players; player.SetMaxHealth(100); player.SetHealth(100);
        return Player.m_localPlayer = player;
    }

    /// <summary>An inactive template: its instances wake.</summary>
    private static GameObject Prefab(string name, params Type[] types)
    {
        GameObject prefab = new GameObject(name); prefab.SetActive(false); foreach (Type type in types) prefab.AddComponent(type); return prefab;
    }

    private static GameObject Creature(string name, Character.Faction faction, float health, float run, string drop, GameObject ragdoll, Type ai)
    {
        GameObject prefab = Prefab(name, typeof(ZNetView), typeof(Character), ai, typeof(CharacterDrop)); prefab.layer = LayerMask.NameToLayer("character");
        Character character = prefab.GetComponent<Character>();
        character.m_faction = faction; character.m_health = health; character.m_runSpeed = run; character.m_speed = run * .5f; character.m_walkSpeed = run * .3f; character.m_swimSpeed = run * .4f; character.m_ragdoll = ragdoll;
        prefab.GetComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = ObjectDB.instance.GetItemPrefab(drop), m_amountMin = 1, m_amountMax = 3 });
        return prefab;
    }
}
