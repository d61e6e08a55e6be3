/*
 * Keeps a player's current equipment from losing durability or gauge during skill use, skill hits
 * and projectile spawning, when the matching preference is on. CombatConsumptionScope stores that
 * equipment in a thread-static slot while those InventoryController methods run and restores the
 * previous value afterwards, so nested calls unwind correctly. The SetDurability and SetAmount
 * prefixes compare against that slot by reference. A CanUseSkill prefix refills the gauge for this
 * weapon's skills, and a postfix turns a missing-weapon result into success for a firearm reload
 * skill when the definition marks the weapon as a gun.
 */
namespace WelteNia.Weapons
{
    using Bifrost.ConstEnum;
    using HarmonyLib;
    using MelonLoader;
    using ReluProtocol.Enum;
    using System;
    using System.Collections.Generic;
    using System.Reflection;

    internal static class WeaponDefinition
    {
        internal const string Name = "ElectricSwatterPlus";
        internal static readonly int ItemId = 2040;
        /// <summary>
        /// Fixed to false, so the CanUseSkill postfix returns before any reload check.
        /// </summary>
        internal static bool IsGun { get { return false; } }
        internal static bool IsBat { get { return false; } }
        internal static bool IsReload(int skill) { return false; }
        /// <summary>
        /// Only these two skill IDs trigger the gauge refill before CanUseSkill.
        /// </summary>
        internal static bool HasSkill(int skill) { return skill == 10850 || skill == 10860; }
    }

    [HarmonyPatch]
    internal static class CombatConsumptionScope
    {
        /// <summary>
        /// Thread-static, so each thread sees only the scope opened by its own calls.
        /// </summary>
        [ThreadStatic]
        internal static EquipmentItemElement Active;

        /// <summary>
        /// All three methods share the same Prefix and Finalizer.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.DeclaredMethod(
                typeof(InventoryController), "OnUseSkill");
            yield return AccessTools.DeclaredMethod(
                typeof(InventoryController), "OnHitSkill");
            yield return AccessTools.DeclaredMethod(
                typeof(InventoryController), "OnUseSkill_SpawnProjectile");
        }

        private static void Prefix(
            InventoryController __instance, VCreature ____self,
            out EquipmentItemElement __state)
        {
            __state = Active;
            // Only player creatures set a scope. Any other creature gets null, so its wear and
            // gauge are not touched.
            Active = ____self is VPlayer ? WeaponRuntime.Current(__instance) : null;
        }

        /// <summary>
        /// Runs even when the original throws. It restores the outer scope and returns the
        /// exception unchanged, so the exception still propagates.
        /// </summary>
        private static Exception Finalizer(
            EquipmentItemElement __state, Exception __exception)
        {
            Active = __state;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(EquipmentItemElement), "SetDurability")]
    internal static class CombatWearPatch
    {
        private static void Prefix(EquipmentItemElement __instance, ref int durability)
        {
            if (ReferenceEquals(CombatConsumptionScope.Active, __instance) &&
                WeaponPreferences.Unbreakable &&
                durability < __instance.RemainDurability)
            {
                // Raising the new value to the current remaining value turns any decrease into no
                // change, while increases pass through.
                durability = __instance.RemainDurability;
            }
        }
    }

    [HarmonyPatch(typeof(EquipmentItemElement), "SetAmount")]
    internal static class CombatEnergyPatch
    {
        private static void Prefix(EquipmentItemElement __instance, ref int amount)
        {
            if (ReferenceEquals(CombatConsumptionScope.Active, __instance) &&
                WeaponPreferences.InfiniteGauge && amount < __instance.RemainAmount)
            {
                // As with durability, a drop in the gauge is cancelled and a rise is allowed.
                amount = __instance.RemainAmount;
            }
        }
    }

    [HarmonyPatch(typeof(InventoryController), "CanUseSkill")]
    internal static class WeaponValidationPatch
    {
        /// <summary>
        /// Fills the gauge to MaxGauge before the check, so a gauge shortage cannot block this
        /// weapon's skills.
        /// </summary>
        private static void Prefix(
            InventoryController __instance, VCreature ____self,
            int skillMasterID)
        {
            if (!(____self is VPlayer) || !WeaponPreferences.InfiniteGauge ||
                !WeaponDefinition.HasSkill(skillMasterID))
            {
                return;
            }

            var equipment = WeaponRuntime.Current(__instance);
            if (equipment == null)
            {
                return;
            }

            var info = WeaponRuntime.Info(equipment);
            if (info != null && equipment.RemainAmount < info.MaxGauge)
            {
                equipment.SetAmount(info.MaxGauge);
            }
        }

        private static void Postfix(
            InventoryController __instance, VCreature ____self, int skillMasterID,
            ref MsgErrorCode __result)
        {
            if (!(____self is VPlayer) || !WeaponDefinition.IsGun ||
                WeaponPreferences.AmmoMode == 0 ||
                __result != MsgErrorCode.Skill_NeedCurrentWeaponExist)
            {
                return;
            }

            var equipment = WeaponRuntime.Current(__instance);
            var info = equipment == null ? null : WeaponRuntime.Info(equipment);
            if (info == null || equipment.PartsType != EquipPartsType.Weapon ||
                info.WeaponType != WeaponType.Firearms || skillMasterID != info.ReloadSkillMasterID ||
                WeaponRuntime.Data.ExcelDataManager.GetSkillInfo(skillMasterID) == null)
            {
                return;
            }

            // Reached only for a player firearm whose skill is its reload skill with a known skill
            // record.
            __result = MsgErrorCode.Success;
        }
    }
}
