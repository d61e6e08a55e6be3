/*
 * Applies host-controlled tuning to the one weapon described by WeaponDefinition, using
 * preferences that read as native values (1, 0 or false) unless enabled and registered. Harmony
 * patches hook reload, skill input, skill-context construction, hit handling, damage calculation,
 * reload animation and inventory slot display. When a skill context is built, its SkillInfo or
 * SkillAnimInfo is swapped for a scaled shallow copy, and a snapshot of the multipliers is
 * attached to the context. OnHit then publishes that snapshot in thread-static fields, which the
 * CalculateDamage postfix checks before scaling damage. WeaponPreferences.Initialize must run
 * before the getters matter, and WeaponDisplay.Update and WeaponReloadAnimation.Update must be
 * called repeatedly to apply UI refreshes and restore animator speeds.
 */
using HarmonyLib;
using MelonLoader;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using ReluProtocol;
using ReluProtocol.Enum;
using Bifrost.Cooked;
using Bifrost.ConstEnum;
using Mimic;
using Mimic.Actors;
using Mimic.Animation;

namespace WelteNia.Weapons
{
    /// <summary>
    /// Every getter falls back to the native value when the weapon is disabled or its setting was
    /// never registered for this weapon, so callers can multiply unconditionally; for example Range
    /// returns 1 on an item that has no registered range entry.
    /// </summary>
    internal static class WeaponPreferences
    {
        /// <summary>
        /// Stays null until Initialize runs and doubles as its run-once guard; the Host and Float
        /// helpers dereference it with "!".
        /// </summary>
        private static HostSettings? settings;
        private static HostSetting<bool>? enabled, unbreakable, infiniteEnergy;
        private static HostSetting<int>? ammoMode;
        /// <summary>
        /// A plain local MelonPreferences entry, not routed through HostSettings, so each player
        /// decides the display independently of the host.
        /// </summary>
        private static MelonPreferences_Entry<bool>? showInfinity;
        private static HostSetting<float>? damage, range, cooldown, smashDamage, smashCooldown;
        private static HostSetting<float>? shockDuration;
        private static HostSetting<float>? knockback, throwSpeed, throwDamage;
        private static HostSetting<float>? spread, reloadTime;

        internal static bool Enabled => enabled?.Value == true;
        internal static bool Unbreakable => Enabled && unbreakable?.Value == true;
        internal static int AmmoMode => Enabled ? ammoMode?.Value ?? 0 : 0;
        /// <summary>
        /// For guns only ammo mode 2 counts as an infinite gauge; for other weapons it depends on
        /// InfiniteEnergy, which is registered only when ItemId is 2040, so every other non-gun
        /// weapon yields false.
        /// </summary>
        internal static bool InfiniteGauge => Enabled && (WeaponDefinition.IsGun ? AmmoMode == 2 : infiniteEnergy?.Value == true);
        internal static bool ShowInfinity => showInfinity?.Value != false;
        /// <summary>
        /// Skill 10870 selects the smash multiplier; if that entry was not registered (ItemId is
        /// not 1600), the null-conditional yields 1 rather than falling back to the normal damage
        /// multiplier.
        /// </summary>
        internal static float Damage(int skill) => Enabled ? (skill == 10870 ? smashDamage : damage)?.Value ?? 1 : 1;
        internal static float Range => Enabled ? range?.Value ?? 1 : 1;
        /// <summary>
        /// Reload skills always take ReloadTime, which is itself 1 for non-gun weapons because
        /// reloadTime is registered only for guns.
        /// </summary>
        internal static float Cooldown(int skill) => WeaponDefinition.IsReload(skill) ? ReloadTime : Enabled ? (skill == 10870 ? smashCooldown : cooldown)?.Value ?? 1 : 1;
        internal static float ShockDuration => Enabled ? shockDuration?.Value ?? 1 : 1;
        internal static float Knockback => Enabled ? knockback?.Value ?? 1 : 1;
        internal static float ThrowSpeed => Enabled ? throwSpeed?.Value ?? 1 : 1;
        internal static float ThrowDamage => Enabled ? throwDamage?.Value ?? 1 : 1;
        internal static float Spread => Enabled ? spread?.Value ?? 1 : 1;
        internal static float ReloadTime => Enabled ? reloadTime?.Value ?? 1 : 1;

        /// <summary>
        /// Creates one preference category named after the weapon and registers only the entries
        /// relevant to its gun status or item id, leaving the rest null so their getters stay
        /// native.
        /// </summary>
        internal static void Initialize()
        {
            if (settings != null) return;
            var category = MelonPreferences.CreateCategory(WeaponDefinition.Name);
            settings = new HostSettings(WeaponDefinition.Name);
            enabled = Host(category, "Enabled", true, "Enable this weapon's changes. Clients use native behavior when the host does not have this mod.");
            unbreakable = Host(category, "Unbreakable", WeaponDefinition.IsBat, "Prevent combat durability loss for this weapon. Repairs and save values remain native.");
            if (WeaponDefinition.IsGun)
            {
                // The validator accepts only 0, 1 or 2, while the entry itself starts at 1.
                ammoMode = settings.Register(category.CreateEntry("AmmoMode", 1, description: "Host setting, live. 0 = native ammo, 1 = infinite reserve with normal reload, 2 = infinite magazine without reload."), 0, v => v is >= 0 and <= 2, live: true);
                spread = Float(category, "SpreadMultiplier", "Multiply the native shotgun hit-cone angle. Range 0.1-4.", .1f, 4);
                reloadTime = Float(category, "ReloadTimeMultiplier", "Multiply reload animation, ammo insertion timing and reload cooldown together. Smaller = faster. Range 0.25-4.", .25f, 4);
            }
            if (WeaponDefinition.ItemId == 2040) infiniteEnergy = Host(category, "InfiniteEnergy", true, "Keep charged attacks available without consuming energy. Durability is controlled separately.");
            damage = Float(category, "DamageMultiplier", "Multiply this weapon's attack damage. Range 0-10.", 0, 10);
            range = Float(category, "RangeMultiplier", "Multiply attack reach. Range 0.25-4.", .25f, 4);
            cooldown = Float(category, "CooldownMultiplier", "Multiply the native skill cooldown, independently of animation length. Range 0.1-5.", .1f, 5);
            if (WeaponDefinition.ItemId == 1600)
            {
                smashDamage = Float(category, "SmashDamageMultiplier", "Multiply Smash damage independently of the normal swing. Range 0-10.", 0, 10);
                smashCooldown = Float(category, "SmashCooldownMultiplier", "Multiply the Smash cooldown. Range 0.1-5.", .1f, 5);
            }
            if (WeaponDefinition.ItemId == 2040) shockDuration = Float(category, "ShockDurationMultiplier", "Multiply charged electric-shock duration. Range 0.1-5.", .1f, 5);
            if (WeaponDefinition.ItemId == 2900)
            {
                knockback = Float(category, "KnockbackMultiplier", "Multiply native swing knockback distance. Range 0-4.", 0, 4);
                throwSpeed = Float(category, "ThrowSpeedMultiplier", "Multiply initial throw speed. Native gravity and item recovery remain. Range 0.25-4.", .25f, 4);
                throwDamage = Float(category, "ThrowDamageMultiplier", "Multiply thrown crowbar damage independently of the swing. Range 0-10.", 0, 10);
            }
            // ShowInfinity is created after all host settings and is not registered with
            // HostSettings.
            showInfinity = category.CreateEntry("ShowInfinity", true, description: "Local display only. Show native weapon counts with an infinity symbol when the host enables infinite ammo or energy.");
            // Both effective and live value changes only set a flag; the actual inventory redraw
            // happens later in WeaponDisplay.Update.
            settings.EffectiveValuesChanged += WeaponDisplay.RequestRefresh;
            settings.LiveValuesChanged += WeaponDisplay.RequestRefresh;
            showInfinity.OnEntryValueChanged.Subscribe((_, __) => WeaponDisplay.RequestRefresh());
        }

        /// <summary>
        /// Registers a boolean host setting with false as the second Register argument and no
        /// validator, marked live.
        /// </summary>
        private static HostSetting<bool> Host(MelonPreferences_Category category, string key, bool initial, string description) => settings!.Register(category.CreateEntry(key, initial, description: "Host setting, live. " + description), false, live: true);
        /// <summary>
        /// Float entries start at 1 and pass a validator rejecting NaN, infinities and anything
        /// outside [minimum, maximum]; for RangeMultiplier a value of 5 fails because the maximum
        /// is 4.
        /// </summary>
        private static HostSetting<float> Float(MelonPreferences_Category category, string key, string description, float minimum = 0, float maximum = 10) => settings!.Register(category.CreateEntry(key, 1f, description: "Host setting, live for the next attack. 1 = native. " + description), 1, v => !float.IsNaN(v) && !float.IsInfinity(v) && v >= minimum && v <= maximum, live: true);
    }

    /// <summary>
    /// Finds the equipped instance of this weapon and its master data for the patches.
    /// </summary>
    internal static class WeaponRuntime
    {
        /// <summary>
        /// The reflective lookup throws during type initialization when the member is absent, so
        /// failure surfaces on first use of WeaponRuntime rather than as a null later.
        /// </summary>
        private static readonly PropertyInfo DataManagerProperty = AccessTools.Property(typeof(Hub), "dataman") ?? throw new MissingMemberException(nameof(Hub), "dataman");
        internal static DataManager? Data => Hub.s == null ? null : (DataManager)DataManagerProperty.GetValue(Hub.s)!;

        /// <summary>
        /// Returns null when disabled, when the current slot is empty, or when the item is fake or
        /// a different item id, which makes every patch that relies on it fall back to native
        /// behaviour.
        /// </summary>
        internal static EquipmentItemElement? Current(InventoryController inventory)
        {
            if (!WeaponPreferences.Enabled || inventory == null) return null;
            return inventory.GetAllItemElements().TryGetValue(inventory.CurrentInventorySlot, out var item) &&
                   item is EquipmentItemElement equipped && !equipped.IsFake && equipped.ItemMasterID == WeaponDefinition.ItemId
                ? equipped : null;
        }

        /// <summary>
        /// Requires a player actor holding the real weapon and a skill that
        /// WeaponDefinition.HasSkill accepts.
        /// </summary>
        internal static bool Matches(VCreature actor, int skill) => actor is VPlayer && Current(actor.InventoryControlUnit) != null && WeaponDefinition.HasSkill(skill);
        /// <summary>
        /// Yields null when the hub has no data manager or the item's info is not equipment info.
        /// </summary>
        internal static ItemEquipmentInfo? Info(EquipmentItemElement item) => Data?.ExcelDataManager.GetItemInfo(item.ItemMasterID) as ItemEquipmentInfo;
    }

    /// <summary>
    /// Lets the patches alter game data objects by working on shallow copies, so shared master
    /// records keep their original values.
    /// </summary>
    internal static class WeaponCopies
    {
        /// <summary>
        /// MemberwiseClone is protected on object, so it is invoked through reflection.
        /// </summary>
        private static readonly MethodInfo MemberwiseCopy = AccessTools.Method(typeof(object), "MemberwiseClone");
        /// <summary>
        /// Caches field lookups keyed by the static type argument and field name, so
        /// Set&lt;AnimNotifyInfo&gt; and Set&lt;AnimNotifyHitCheck&gt; keep separate entries.
        /// </summary>
        private static readonly Dictionary<(Type, string), FieldInfo> Fields = new();

        /// <summary>
        /// The copy is shallow: reference fields such as the notify arrays stay shared with the
        /// source until Set replaces them.
        /// </summary>
        internal static T Copy<T>(T source) where T : class => (T)MemberwiseCopy.Invoke(source, null);

        /// <summary>
        /// Resolves the field against typeof(T), not the runtime type of target, and throws
        /// MissingFieldException when it cannot be found.
        /// </summary>
        internal static void Set<T>(T target, string name, object value) where T : class
        {
            var key = (typeof(T), name);
            if (!Fields.TryGetValue(key, out var field))
            {
                field = AccessTools.Field(typeof(T), name) ?? throw new MissingFieldException(typeof(T).FullName, name);
                Fields.Add(key, field);
            }
            field.SetValue(target, value);
        }

        /// <summary>
        /// Rounds half away from zero, for example 25 * 1.5 = 37.5 becomes 38; the checked cast
        /// throws OverflowException when the product exceeds the long range.
        /// </summary>
        internal static long Scale(long value, float factor) => checked((long)Math.Round((double)value * factor, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// With a non-zero ammo mode, replaces native gun reloading by setting the magazine straight to
    /// MaxGauge and broadcasting the result, without touching other inventory items.
    /// </summary>
    [HarmonyPatch(typeof(InventoryController), nameof(InventoryController.HandleReloadWeapon))]
    internal static class InfiniteReserveReloadPatch
    {
        private static bool Prefix(InventoryController __instance, VCreature ____self, ref MsgErrorCode __result)
        {
            // Any failed guard returns true so the native reload runs unchanged, including when
            // the reload skill id is 0 or has no skill info.
            if (____self is not VPlayer || !WeaponDefinition.IsGun ||
                WeaponPreferences.AmmoMode == 0 ||
                WeaponRuntime.Current(__instance) is not { } item ||
                WeaponRuntime.Info(item) is not { } info ||
                item.PartsType != EquipPartsType.Weapon ||
                info.WeaponType != WeaponType.Gun ||
                info.ReloadSkillMasterID == 0 ||
                WeaponRuntime.Data!.ExcelDataManager.GetSkillInfo(info.ReloadSkillMasterID) == null)
                return true;
            // A magazine already at or above MaxGauge reports the native "cannot fill more" error
            // and skips the native method.
            if (item.RemainAmount >= info.MaxGauge) { __result = MsgErrorCode.ReloadingWeaponCannotFilledMagazineMore; return false; }
            item.SetAmount(info.MaxGauge);
            // Announces the new hand item, all inventory infos and the current slot so observers
            // see the refilled magazine.
            ____self.SendInSight(new ReloadWeaponSig
            {
                actorID = ____self.ObjectID,
                currentHandEquipmentInfo = item.toItemInfo(),
                inventoryInfos = __instance.GetInventoryInfos(),
                currentInvenSlotIndex = __instance.CurrentInventorySlot
            }, true);
            __result = MsgErrorCode.Success;
            return false;
        }
    }

    /// <summary>
    /// On the local avatar with an infinite gauge, skips native equip-skill handling and calls
    /// UseSkill directly with the slot's SkillMasterIDWithGauge.
    /// </summary>
    [HarmonyPatch(typeof(ProtoActor), nameof(ProtoActor.TryUseEquipSkill))]
    internal static class InfiniteGaugeInputPatch
    {
        private static bool Prefix(ProtoActor __instance, ProtoActor.SkillHelper ___skillHelper, ItemEquipmentInfo equipMasterInfo, InventoryItem? selectedItem, int skillIndex)
        {
            // "selectedItem?.IsFake != false" also sends a null item to the native path, since
            // null differs from false; the index check keeps SkillList access in bounds.
            if (!WeaponPreferences.InfiniteGauge || !__instance.AmIAvatar() || selectedItem?.IsFake != false ||
                selectedItem.ItemMasterID != WeaponDefinition.ItemId || skillIndex < 0 || skillIndex >= equipMasterInfo.SkillList.Length) return true;
            var skill = equipMasterInfo.SkillList[skillIndex].SkillMasterIDWithGauge;
            // Non-positive ids or skills outside this weapon fall back to the native method.
            if (skill <= 0 || !WeaponDefinition.HasSkill(skill)) return true;
            ___skillHelper.UseSkill(skill, null);
            return false;
        }
    }

    /// <summary>
    /// Replaces stack-count text with infinity labels after native slot updates, and forces a full
    /// inventory redraw when settings change.
    /// </summary>
    [HarmonyPatch(typeof(UIPrefab_Inventory), nameof(UIPrefab_Inventory.UpdateSlot))]
    internal static class WeaponDisplay
    {
        /// <summary>
        /// Update reads this field only to confirm the inventory UI exists before redrawing.
        /// </summary>
        private static readonly FieldInfo InventoryUi = AccessTools.Field(typeof(GameMainBase), "inventoryui") ?? throw new MissingFieldException(nameof(GameMainBase), "inventoryui");
        /// <summary>
        /// Set by setting-change events and cleared only after a redraw, so several changes in one
        /// frame cause a single UpdateInventoryUI call.
        /// </summary>
        private static bool refresh;

        internal static void RequestRefresh() => refresh = true;

        /// <summary>
        /// Leaves the flag set while there is no game, avatar or inventory UI, so the redraw is
        /// retried on later calls.
        /// </summary>
        internal static void Update()
        {
            if (!refresh) return;
            var game = Hub.Main;
            var avatar = game?.GetMyAvatar();
            if (avatar == null || InventoryUi.GetValue(game) == null) return;
            refresh = false;
            // Live infinite-mode changes must replace stale card labels, including already-empty cards.
            game!.UpdateInventoryUI(avatar);
        }

        /// <summary>
        /// The same index is used for inventoryItems and ___inventorySlots, so it is bounds-checked
        /// against both lists before use.
        /// </summary>
        private static void Postfix(List<InventoryItem> inventoryItems, List<int> visibleSlotIndices, List<UIPrefab_Inventory.Slot> ___inventorySlots)
        {
            if (!WeaponPreferences.ShowInfinity || !WeaponPreferences.Enabled || inventoryItems == null || visibleSlotIndices == null) return;
            foreach (var index in visibleSlotIndices)
            {
                if (index < 0 || index >= inventoryItems.Count || index >= ___inventorySlots.Count) continue;
                var item = inventoryItems[index];
                var text = ___inventorySlots[index]?.stackCount;
                if (item == null || item.IsFake || item.ItemMasterID != WeaponDefinition.ItemId || text == null) continue;
                // Ammo mode 1 keeps the magazine count and marks the reserve infinite, for example
                // "5/∞"; gun mode 2 or any infinite gauge shows only "∞", as does an unbreakable
                // bat; any other case keeps the native text.
                if (WeaponDefinition.IsGun && WeaponPreferences.AmmoMode == 1) text.text = item.RemainGauge + "/∞";
                else if (WeaponPreferences.InfiniteGauge || (WeaponPreferences.Unbreakable && WeaponDefinition.IsBat)) text.text = "∞";
            }
        }
    }

    /// <summary>
    /// Patches the full SkillContextBaseInfo constructor so every new attack of this weapon sees
    /// scaled skill data and carries the multipliers in effect at that moment; later setting
    /// changes affect only later contexts.
    /// </summary>
    [HarmonyPatch(typeof(SkillContextBaseInfo), MethodType.Constructor,
        typeof(VCreature), typeof(SkillInfo), typeof(long), typeof(int), typeof(List<Vector3>), typeof(PosWithRot), typeof(SkillFlags), typeof(List<int>), typeof(SkillAnimInfo))]
    internal static class WeaponAttackContextPatch
    {
        /// <summary>
        /// Snapshot of multipliers taken when the context is created.
        /// </summary>
        internal sealed class AttackValues { internal float Range; internal float Spread; internal float Damage; }
        /// <summary>
        /// A ConditionalWeakTable drops entries together with their context, so no cleanup is
        /// needed; Add throws if the context already has an entry.
        /// </summary>
        private static readonly ConditionalWeakTable<SkillContextBaseInfo, AttackValues> Attacks = new();

        internal static AttackValues? For(SkillContextBaseInfo context) => Attacks.TryGetValue(context, out var values) ? values : null;
        /// <summary>
        /// The copied context shares the same AttackValues instance as its source.
        /// </summary>
        internal static void CopyValues(SkillContextBaseInfo source, SkillContextBaseInfo copy) { if (For(source) is { } values) Attacks.Add(copy, values); }

        /// <summary>
        /// Reload skills get a time-scaled SkillAnimInfo copy; other skills get a SkillInfo copy
        /// whose MaxRange and AllowRange are multiplied, for example 3 with range 2 becomes 6,
        /// while the shared original stays untouched.
        /// </summary>
        private static void Prefix(VCreature actor, ref SkillInfo? skillInfo, ref SkillAnimInfo? animInfo)
        {
            if (skillInfo == null || !WeaponRuntime.Matches(actor, skillInfo.MasterID)) return;
            if (WeaponDefinition.IsReload(skillInfo.MasterID))
            {
                if (animInfo != null && WeaponPreferences.ReloadTime != 1) animInfo = WeaponReloadAnimation.Scale(animInfo, WeaponPreferences.ReloadTime);
                return;
            }
            var range = WeaponPreferences.Range;
            // At range 1 the original SkillInfo is passed through with no copy.
            if (range == 1) return;
            var copy = WeaponCopies.Copy(skillInfo)!;
            WeaponCopies.Set(copy, nameof(SkillInfo.MaxRange), skillInfo.MaxRange * range);
            WeaponCopies.Set(copy, nameof(SkillInfo.AllowRange), skillInfo.AllowRange * range);
            skillInfo = copy;
        }

        /// <summary>
        /// Re-checks the match on the constructed context, then records range, spread (guns only,
        /// else 1) and the skill-specific damage factor.
        /// </summary>
        private static void Postfix(SkillContextBaseInfo __instance)
        {
            if (!WeaponRuntime.Matches(__instance.Creature, __instance.SkillInfo.MasterID)) return;
            Attacks.Add(__instance, new AttackValues {
                Range = WeaponPreferences.Range,
                Spread = WeaponDefinition.IsGun ? WeaponPreferences.Spread : 1,
                Damage = WeaponPreferences.Damage(__instance.SkillInfo.MasterID)
            });
        }
    }

    [HarmonyPatch(typeof(SkillContextBaseInfo), MethodType.Constructor, typeof(SkillContextBaseInfo))]
    internal static class WeaponAttackContextCopyPatch
    {
        /// <summary>
        /// Keeps the weapon multipliers attached when a context is built from another one.
        /// </summary>
        private static void Postfix(SkillContextBaseInfo __instance, SkillContextBaseInfo other) => WeaponAttackContextPatch.CopyValues(other, __instance);
    }

    /// <summary>
    /// Stretches the end time of this weapon's reload skill on clients; the remaining time is
    /// scaled, for example now 10, end 12 and ReloadTime 0.5 give 10 + 2 * 0.5 = 11.
    /// </summary>
    [HarmonyPatch(typeof(ProtoActor.SkillHelper), "OnNetUseSkillSig")]
    internal static class ReloadClientDurationPatch
    {
        private static void Postfix(ProtoActor ___owner, UseSkillSig sig, ref double ____usingSkillEndTime)
        {
            var item = ___owner.GetSelectedInventoryItem();
            // No Enabled check is needed here because ReloadTime returns 1 when the weapon is
            // disabled, leaving the end time unchanged.
            if (item?.ItemMasterID == WeaponDefinition.ItemId && !item.IsFake && WeaponDefinition.IsReload(sig.skillMasterID))
                ____usingSkillEndTime = Time.timeAsDouble + (____usingSkillEndTime - Time.timeAsDouble) * WeaponPreferences.ReloadTime;
        }
    }

    /// <summary>
    /// CalculateDamage receives no skill context, so OnHit publishes the attacker, damage factor
    /// and sequence id in thread-static fields for the damage postfix to match.
    /// </summary>
    [HarmonyPatch(typeof(SkillContext<UseSkillSig>), nameof(SkillContext<UseSkillSig>.OnHit))]
    internal static class WeaponDamageScope
    {
        [ThreadStatic]
        internal static VActor? Actor;
        [ThreadStatic]
        internal static float Factor;
        [ThreadStatic]
        internal static int Sequence;

        /// <summary>
        /// Saves the previous scope in __state so nested OnHit calls restore the outer values
        /// afterwards.
        /// </summary>
        private static void Prefix(ISkillContext __instance, HitInputData targetPack, out (VActor? Actor, float Factor, int Sequence) __state)
        {
            __state = (Actor, Factor, Sequence);
            var values = WeaponAttackContextPatch.For(__instance.ContextInfo);
            // Contexts without recorded values get a null Actor, which the damage postfix never
            // matches, so their damage is left alone.
            Actor = values == null ? null : __instance.ContextInfo.Creature;
            Factor = values?.Damage ?? 1;
            Sequence = targetPack.SkillSequenceInfo.MasterID;
        }

        /// <summary>
        /// Runs even when OnHit throws, restoring the outer scope; returning __exception unchanged
        /// lets the exception propagate.
        /// </summary>
        private static Exception? Finalizer((VActor? Actor, float Factor, int Sequence) __state, Exception? __exception)
        {
            Actor = __state.Actor;
            Factor = __state.Factor;
            Sequence = __state.Sequence;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(VWorldCombatUtil), nameof(VWorldCombatUtil.CalculateDamage))]
    internal static class WeaponDamagePatch
    {
        /// <summary>
        /// Scales only damage whose attacker and sequence match the current OnHit scope; a new
        /// DamageAttribute keeps groggy and critical values, for example damage 40 at factor 0.25
        /// becomes 10, and factor 0 gives 0.
        /// </summary>
        private static void Postfix(VActor? attacker, int skillSeqMasterID, ref DamageAttribute? __result)
        {
            if (attacker == null || attacker != WeaponDamageScope.Actor || skillSeqMasterID != WeaponDamageScope.Sequence ||
                WeaponDamageScope.Factor == 1 || __result == null) return;
            __result = new DamageAttribute(WeaponCopies.Scale(__result.Damage, WeaponDamageScope.Factor), __result.GroggyValue, __result.Critical);
        }
    }

    /// <summary>
    /// Starts reload animation speed scaling when a gun of this item id fires OnReload on its
    /// attachable.
    /// </summary>
    [HarmonyPatch(typeof(SocketAttachable), "OnReload")]
    internal static class ReloadWeaponAnimationPatch
    {
        /// <summary>
        /// The owner is read through reflection; the type initializer throws when the property is
        /// absent.
        /// </summary>
        private static readonly PropertyInfo Owner = AccessTools.Property(typeof(SocketAttachable), "owner") ?? throw new MissingMemberException(nameof(SocketAttachable), "owner");

        private static void Postfix(SocketAttachable __instance, Animator ___animator)
        {
            // Grenade launchers also use this PlayerWeapon path but are deliberately unrelated.
            if (!WeaponDefinition.IsGun) return;
            var actor = (ProtoActor?)Owner.GetValue(__instance);
            var item = actor?.GetSelectedInventoryItem();
            if (item?.ItemMasterID != WeaponDefinition.ItemId || item.IsFake) return;
            // The reload skill comes from the item's master info, or 0 when it is not equipment
            // info.
            WeaponReloadAnimation.Begin(___animator, actor!, (item.MasterInfo as ItemEquipmentInfo)?.ReloadSkillMasterID ?? 0);
        }
    }

    /// <summary>
    /// Applies the same reload speed scaling to the puppet animator; Begin itself ignores skills
    /// that are not reloads.
    /// </summary>
    [HarmonyPatch(typeof(PuppetScript), nameof(PuppetScript.UseSkill))]
    internal static class ReloadPuppetAnimationPatch
    {
        private static void Postfix(PuppetScript __instance, Animator ___anim, int skillMasterID)
        {
            var item = __instance.Owner?.GetSelectedInventoryItem();
            if (item?.ItemMasterID == WeaponDefinition.ItemId && !item.IsFake)
                WeaponReloadAnimation.Begin(___anim, __instance.Owner, skillMasterID);
        }
    }

    /// <summary>
    /// Speeds up or slows down reload animators for the length of the reload skill, and builds
    /// time-scaled SkillAnimInfo copies whose event timings match that speed.
    /// </summary>
    internal static class WeaponReloadAnimation
    {
        private static readonly FieldInfo HelperField = AccessTools.Field(typeof(ProtoActor), "skillHelper") ?? throw new MissingFieldException(nameof(ProtoActor), "skillHelper");

        /// <summary>
        /// Before and Applied let Restore tell whether anything else changed the animator speed
        /// while the reload was running.
        /// </summary>
        private sealed class Track
        {
            internal Animator? Animator;
            internal ProtoActor? Actor;
            internal ProtoActor.SkillHelper? Helper;
            internal int Skill;
            internal float Before, Applied;
        }
        /// <summary>
        /// Holds at most one track per Animator, because Begin restores and removes any existing
        /// one first.
        /// </summary>
        private static readonly List<Track> Tracks = new();

        /// <summary>
        /// Applied divides the current speed by ReloadTime, so ReloadTime 0.5 on speed 1 plays at
        /// 2, matching the halved Length that Scale produces; a player without a SkillHelper
        /// throws.
        /// </summary>
        internal static void Begin(Animator? animator, ProtoActor? actor, int skill)
        {
            if (animator == null || actor == null || actor.ActorType != ActorType.Player || !WeaponDefinition.IsReload(skill) || WeaponPreferences.ReloadTime == 1) return;
            if (HelperField.GetValue(actor) is not ProtoActor.SkillHelper helper) throw new InvalidOperationException("Reload animation: player SkillHelper is missing.");
            // Restoring an older track first means Before captures the unscaled speed; otherwise a
            // second reload on the same animator would compound to 4.
            for (var i = Tracks.Count - 1; i >= 0; i--)
                if (Tracks[i].Animator == animator) { Restore(Tracks[i]); Tracks.RemoveAt(i); }
            var track = new Track { Animator = animator, Actor = actor, Helper = helper, Skill = skill, Before = animator.speed, Applied = animator.speed / WeaponPreferences.ReloadTime };
            animator.speed = track.Applied;
            Tracks.Add(track);
        }

        /// <summary>
        /// Keeps each track while its Animator (a Unity object, which also compares null once
        /// destroyed) and actor exist, the weapon is still held, and the helper is still casting
        /// the same skill; anything else restores and drops it.
        /// </summary>
        internal static void Update()
        {
            for (var i = Tracks.Count - 1; i >= 0; i--)
            {
                var track = Tracks[i];
                var held = track.Actor == null ? null : track.Actor.GetSelectedInventoryItem();
                if (track.Animator != null && track.Actor != null && held?.ItemMasterID == WeaponDefinition.ItemId &&
                    track.Helper!.currentCastingSkillMasterIdCached == track.Skill && track.Helper.IsUsingSkill()) continue;
                Restore(track);
                Tracks.RemoveAt(i);
            }
        }

        private static void Restore(Track track)
        {
            // Another actor/script may have changed the same Animator afterwards; preserving its
            // current speed is safer than stomping their change with our stale remembered value.
            if (track.Animator == null) return;
            // The approximate comparison tolerates float error between the stored Applied value
            // and the speed read back from the Animator.
            if (Mathf.Approximately(track.Animator.speed, track.Applied)) track.Animator.speed = track.Before;
            else MelonLogger.Warning($"[{WeaponDefinition.Name}] Reload animation speed changed externally; preserving current speed {track.Animator.speed}.");
        }

        /// <summary>
        /// Returns new arrays of copied notifies with Start scaled and, for the three types
        /// carrying a Duration, Duration as well; for example Start 0.4 and Duration 0.2 at factor
        /// 0.5 become 0.2 and 0.1.
        /// </summary>
        private static ImmutableArray<T> Events<T>(ImmutableArray<T> original, float factor) where T : AnimNotifyInfo
        {
            var builder = ImmutableArray.CreateBuilder<T>(original.Length);
            foreach (var value in original)
            {
                var copy = WeaponCopies.Copy(value);
                // Set<AnimNotifyInfo> resolves Start on the base notify type, whatever the
                // concrete element type is.
                WeaponCopies.Set<AnimNotifyInfo>(copy, nameof(AnimNotifyInfo.Start), value.Start * factor);
                if (copy is AnimNotifyHitCheck hit) WeaponCopies.Set(hit, nameof(AnimNotifyHitCheck.Duration), hit.Duration * factor);
                else if (copy is AnimNotifyPickedHit picked) WeaponCopies.Set(picked, nameof(AnimNotifyPickedHit.Duration), picked.Duration * factor);
                else if (copy is AnimNotifyNextSkill chained) WeaponCopies.Set(chained, nameof(AnimNotifyNextSkill.Duration), chained.Duration * factor);
                builder.Add(copy);
            }
            return builder.ToImmutable();
        }

        /// <summary>
        /// Multiplies Length and rebuilds every listed notify array on a shallow copy, so the
        /// shared SkillAnimInfo keeps its native timings.
        /// </summary>
        internal static SkillAnimInfo Scale(SkillAnimInfo original, float factor)
        {
            var copy = WeaponCopies.Copy(original)!;
            WeaponCopies.Set(copy, nameof(SkillAnimInfo.Length), original.Length * factor);
            WeaponCopies.Set(copy, nameof(SkillAnimInfo.ReloadWeapons), Events(original.ReloadWeapons, factor));
            WeaponCopies.Set(copy, nameof(SkillAnimInfo.AllowMoves), Events(original.AllowMoves, factor));
            WeaponCopies.Set(copy, nameof(SkillAnimInfo.NextSkills), Events(original.NextSkills, factor));
            WeaponCopies.Set(copy, nameof(SkillAnimInfo.HitChecks), Events(original.HitChecks, factor));
            WeaponCopies.Set(copy, nameof(SkillAnimInfo.PickedHits), Events(original.PickedHits, factor));
            WeaponCopies.Set(copy, nameof(SkillAnimInfo.Projectiles), Events(original.Projectiles, factor));
            WeaponCopies.Set(copy, nameof(SkillAnimInfo.FieldSkills), Events(original.FieldSkills, factor));
            WeaponCopies.Set(copy, nameof(SkillAnimInfo.WeaponDestroyes), Events(original.WeaponDestroyes, factor));
            WeaponCopies.Set(copy, nameof(SkillAnimInfo.ImmuneAppliers), Events(original.ImmuneAppliers, factor));
            WeaponCopies.Set(copy, nameof(SkillAnimInfo.ActivateAuras), Events(original.ActivateAuras, factor));
            WeaponCopies.Set(copy, nameof(SkillAnimInfo.DestroyLootingObjects), Events(original.DestroyLootingObjects, factor));
            return copy;
        }
    }
}
