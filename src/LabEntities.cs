/*
 * Changes creatures whose network data carries the "wl_lab" flag, reading every setting from that
 * object's ZDO at the moment it is needed. When a character starts, a Harmony postfix attaches
 * LabSpeed, which can switch the faction and scales the speeds. Other patches scale outgoing
 * damage, replace or extend the loot list and stop ragdolls from dropping items. A separate patch
 * can halt the game's own random raid updates whenever Plugin.BlockNativeRaids is set.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Evvevan.WaveLab
{
    internal sealed class LabSpeed : MonoBehaviour
    {
        private void Start()
        {
            Character character = GetComponent<Character>();
            ZDO zdo = GetComponent<ZNetView>()?.GetZDO();
            // Only flagged characters with a live ZDO are changed; any other spawn keeps its
            // prefab values.
            if (character == null || zdo == null || !zdo.GetBool("wl_lab", false)) return;
            // Speeds are scaled from the prefab's base values rather than the instance's, so
            // running this more than once never compounds the factor.
            Character source = ZNetScene.instance.GetPrefab(zdo.GetPrefab())?.GetComponent<Character>();
            if (source == null) return;
            if (zdo.GetBool("wl_unified", false)) character.m_faction = Character.Faction.ForestMonsters;
            // For example, a wl_speed of 5 is clamped to 3, so a base run speed of 6 becomes 18.
            float factor = Mathf.Clamp(zdo.GetFloat("wl_speed", 1f), 0.25f, 3f);
            character.m_speed = source.m_speed * factor;
            character.m_walkSpeed = source.m_walkSpeed * factor;
            character.m_runSpeed = source.m_runSpeed * factor;
            character.m_swimSpeed = source.m_swimSpeed * factor;
        }
    }

    [HarmonyPatch(typeof(Character), "Start")]
    internal static class RemoteLabSpeedPatch
    {
        private static void Postfix(Character __instance)
        {
            // The component is added only if it is missing, so it never ends up on the same
            // character twice.
            if (__instance.GetComponent<ZNetView>()?.GetZDO()?.GetBool("wl_lab", false) == true && __instance.GetComponent<LabSpeed>() == null)
                __instance.gameObject.AddComponent<LabSpeed>();
        }
    }

    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyAttack))]
    internal static class LabDamagePatch
    {
        private static void Postfix(Character ___m_character, ref HitData __1)
        {
            ZDO zdo = ___m_character?.GetComponent<ZNetView>()?.GetZDO();
            // The multiplier is clamped to 0–100, so a stored 0 leaves flagged attackers dealing
            // no damage.
            if (zdo?.GetBool("wl_lab", false) == true && __1 != null)
                __1.m_damage.Modify(Mathf.Clamp(zdo.GetFloat("wl_damage", 1f), 0f, 100f));
        }
    }

    [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
    internal static class LabLootPatch
    {
        private static bool Prefix(CharacterDrop __instance, ref List<KeyValuePair<GameObject, int>> __result)
        {
            ZDO zdo = __instance.GetComponent<ZNetView>()?.GetZDO();
            // The normal drop roll is kept only when wl_vanilla is set and wl_suppress is not;
            // otherwise the result starts empty.
            if (zdo?.GetBool("wl_lab", false) != true || (zdo.GetBool("wl_vanilla", false) && !zdo.GetBool("wl_suppress", false))) return true;
            __result = new List<KeyValuePair<GameObject, int>>();
            return false;
        }

        private static void Postfix(CharacterDrop __instance, ref List<KeyValuePair<GameObject, int>> __result)
        {
            ZDO zdo = __instance.GetComponent<ZNetView>()?.GetZDO();
            // Harmony runs this postfix even when the prefix skipped the original, so coins can be
            // added to the empty list too.
            if (zdo?.GetBool("wl_lab", false) != true || zdo.GetBool("wl_suppress", false)) return;
            int gold = zdo.GetInt("wl_gold", 0);
            GameObject coin = ObjectDB.instance?.GetItemPrefab("Coins");
            // The coin stack is capped, so a wl_gold of 8000 yields 5000 coins.
            if (gold > 0 && coin != null) __result.Add(new KeyValuePair<GameObject, int>(coin, Math.Min(5000, gold)));
        }
    }

    [HarmonyPatch(typeof(RandEventSystem), "UpdateRandomEvent")]
    internal static class LabNativeRaidPatch
    {
        /// <summary>
        /// Returning false skips the random event update for as long as the flag is true.
        /// </summary>
        private static bool Prefix() => !Plugin.BlockNativeRaids;
    }

    [HarmonyPatch(typeof(Ragdoll), nameof(Ragdoll.Setup))]
    internal static class LabInstantDropPatch
    {
        private static void Prefix(Ragdoll __instance, CharacterDrop __4)
        {
            // __4 is the CharacterDrop passed to Setup. Clearing m_dropItems before Setup runs
            // keeps this ragdoll from spawning items.
            ZDO zdo = __4?.GetComponent<ZNetView>()?.GetZDO();
            if (zdo?.GetBool("wl_lab", false) == true && zdo.GetBool("wl_instant", false)) __instance.m_dropItems = false;
        }
    }
}
