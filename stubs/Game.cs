// Stand-in for the host game's own assembly (not rebuilt): the members that the mod calls or patches, each with the
// plain native behaviour that lets the mod's features show, and no more. The caller fills the data through Hub.s.
using Bifrost.ConstEnum;
using Bifrost.Cooked;
using Mimic;
using Mimic.Actors;
using Mimic.Animation;
using ReluProtocol;
using ReluProtocol.Enum;
using Steamworks;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace ReluProtocol.Enum
{
    public enum MsgErrorCode { Success, Skill_NeedCurrentWeaponExist, ReloadingWeaponCannotFilledMagazineMore }
}

namespace Bifrost.ConstEnum
{
    public enum EquipPartsType { None, Weapon }
    public enum WeaponType { None, Gun, Firearms }
    public enum ActorType { None, Player }
    public enum SkillFlags { None }
}

namespace Bifrost.Cooked
{
    public class ItemMasterInfo
    {
        public int MasterID;
    }

    public class ItemEquipmentInfo : ItemMasterInfo
    {
        public int MaxGauge;
        public WeaponType WeaponType;
        public int ReloadSkillMasterID;
        public EquipSkill[] SkillList = new EquipSkill[0];
    }

    public class EquipSkill
    {
        public int SkillMasterIDWithGauge;
    }

    public class SkillInfo
    {
        public int MasterID;
        public float MaxRange;
        public float AllowRange;
    }

    public class SkillSequenceInfo
    {
        public int MasterID;
        public long Damage;
    }

    public class ExcelDataManager
    {
        public readonly Dictionary<int, ItemMasterInfo> Items = new();
        public readonly Dictionary<int, SkillInfo> Skills = new();
        public readonly Dictionary<int, SkillSequenceInfo> SkillSequences = new();

        public ItemMasterInfo? GetItemInfo(int masterID) => Items.TryGetValue(masterID, out var info) ? info : null;
        public SkillInfo? GetSkillInfo(int masterID) => Skills.TryGetValue(masterID, out var info) ? info : null;
        public SkillSequenceInfo? GetSkillSequenceInfo(int masterID) => SkillSequences.TryGetValue(masterID, out var info) ? info : null;
    }
}

namespace ReluProtocol
{
    public class ItemInfo
    {
        public int itemMasterID;
        public int durability;
        public int amount;
    }

    public class ReloadWeaponSig
    {
        public int actorID;
        public ItemInfo? currentHandEquipmentInfo;
        public List<ItemInfo>? inventoryInfos;
        public int currentInvenSlotIndex;
    }

    public class UseSkillSig
    {
        public int skillMasterID;
    }

    public class PosWithRot { }

    public class HitInputData
    {
        public SkillSequenceInfo SkillSequenceInfo = new();
        public List<VActor> Targets = new();
    }
}

namespace Mimic.Animation
{
    public class AnimNotifyInfo
    {
        public float Start;
    }

    public class AnimNotifyHitCheck : AnimNotifyInfo
    {
        public float Duration;
    }

    public class AnimNotifyPickedHit : AnimNotifyInfo
    {
        public float Duration;
    }

    public class AnimNotifyNextSkill : AnimNotifyInfo
    {
        public float Duration;
    }

    public class SkillAnimInfo
    {
        public float Length;
        public ImmutableArray<AnimNotifyInfo> ReloadWeapons = ImmutableArray<AnimNotifyInfo>.Empty, AllowMoves = ImmutableArray<AnimNotifyInfo>.Empty,
            Projectiles = ImmutableArray<AnimNotifyInfo>.Empty, FieldSkills = ImmutableArray<AnimNotifyInfo>.Empty,
            WeaponDestroyes = ImmutableArray<AnimNotifyInfo>.Empty, ImmuneAppliers = ImmutableArray<AnimNotifyInfo>.Empty,
            ActivateAuras = ImmutableArray<AnimNotifyInfo>.Empty, DestroyLootingObjects = ImmutableArray<AnimNotifyInfo>.Empty;
        public ImmutableArray<AnimNotifyHitCheck> HitChecks = ImmutableArray<AnimNotifyHitCheck>.Empty;
        public ImmutableArray<AnimNotifyPickedHit> PickedHits = ImmutableArray<AnimNotifyPickedHit>.Empty;
        public ImmutableArray<AnimNotifyNextSkill> NextSkills = ImmutableArray<AnimNotifyNextSkill>.Empty;
    }
}

namespace Mimic.Actors
{
    /// <summary>
    /// The client's view of an actor; the avatar is the one that Hub.Main names.
    /// </summary>
    public class ProtoActor
    {
        public readonly SkillHelper skillHelper;
        public ActorType ActorType = ActorType.Player;
        public List<InventoryItem> InventoryItems = new();
        public int SelectedSlot;

        public ProtoActor() => skillHelper = new SkillHelper(this);

        public bool AmIAvatar() => Hub.Main?.GetMyAvatar() == this;
        public InventoryItem? GetSelectedInventoryItem() => SelectedSlot < InventoryItems.Count ? InventoryItems[SelectedSlot] : null;

        /// <summary>
        /// The charged-attack input: casts the gauge skill only while the item has gauge left.
        /// </summary>
        public void TryUseEquipSkill(ItemEquipmentInfo equipMasterInfo, InventoryItem? selectedItem, int skillIndex)
        {
            if (selectedItem?.RemainGauge > 0) skillHelper.UseSkill(equipMasterInfo.SkillList[skillIndex].SkillMasterIDWithGauge, null);
        }

        public class SkillHelper
        {
            public readonly ProtoActor owner;
            public int currentCastingSkillMasterIdCached;
            private double _usingSkillEndTime;

            public SkillHelper(ProtoActor owner) => this.owner = owner;

            public bool IsUsingSkill() => Time.timeAsDouble < _usingSkillEndTime;
            public void UseSkill(int skillMasterID, ProtoActor? target) => currentCastingSkillMasterIdCached = skillMasterID;
            private void OnNetUseSkillSig(UseSkillSig sig) => currentCastingSkillMasterIdCached = sig.skillMasterID;
        }
    }
}

namespace Mimic
{
    public class Hub
    {
        public static Hub? s;
        public static GameMainBase? Main;

        public DataManager dataman { get; } = new();
    }

    public class DataManager
    {
        public ExcelDataManager ExcelDataManager { get; } = new();
    }

    public class InventoryItem
    {
        public int ItemMasterID;
        public bool IsFake;
        public int RemainGauge;
        public ItemMasterInfo? MasterInfo;
    }

    public class GameMainBase
    {
        public UIPrefab_Inventory? inventoryui;
        public ProtoActor? MyAvatar;

        public ProtoActor? GetMyAvatar() => MyAvatar;

        public void UpdateInventoryUI(ProtoActor avatar) =>
            inventoryui?.UpdateSlot(avatar.InventoryItems, Enumerable.Range(0, avatar.InventoryItems.Count).ToList());
    }

    public class UIPrefab_Inventory
    {
        public readonly List<Slot> inventorySlots;

        public UIPrefab_Inventory(int slots) => inventorySlots = Enumerable.Range(0, slots).Select(_ => new Slot()).ToList();

        /// <summary>
        /// Each visible slot shows its item's gauge.
        /// </summary>
        public void UpdateSlot(List<InventoryItem> inventoryItems, List<int> visibleSlotIndices)
        {
            foreach (var index in visibleSlotIndices) inventorySlots[index].stackCount.text = inventoryItems[index].RemainGauge.ToString();
        }

        public class Slot
        {
            public Text stackCount = new();
        }
    }

    public class SocketAttachable
    {
        public Animator animator = new();
        public ProtoActor? owner { get; set; }

        private void OnReload() { }
    }

    public class PuppetScript
    {
        public Animator anim = new();
        public ProtoActor? Owner { get; set; }

        public void UseSkill(int skillMasterID) { }
    }
}

public class VActor
{
    public long HP;
}

public class VCreature : VActor
{
    public VCreature() => InventoryControlUnit = new InventoryController(this);

    public int ObjectID;
    public InventoryController InventoryControlUnit { get; }

    public void SendInSight(object message, bool includeSelf) { }
}

public class VPlayer : VCreature { }

public class ItemElement
{
    public int ItemMasterID;
    public bool IsFake;
}

public class EquipmentItemElement : ItemElement
{
    public EquipmentItemElement(int itemMasterID, int durability, int amount)
    {
        ItemMasterID = itemMasterID;
        RemainDurability = durability;
        RemainAmount = amount;
    }

    public EquipPartsType PartsType = EquipPartsType.Weapon;
    public int RemainDurability { get; private set; }
    public int RemainAmount { get; private set; }

    public void SetDurability(int durability) => RemainDurability = durability;
    public void SetAmount(int amount) => RemainAmount = amount;
    public ItemInfo toItemInfo() => new() { itemMasterID = ItemMasterID, durability = RemainDurability, amount = RemainAmount };
}

/// <summary>
/// The server's inventory of one creature. Each skill handler wears the item in hand by one durability and one gauge.
/// </summary>
public class InventoryController
{
    private readonly VCreature _self;
    private readonly Dictionary<int, ItemElement> items = new();

    public InventoryController(VCreature self) => _self = self;

    public int CurrentInventorySlot { get; set; }

    private EquipmentItemElement? Current => items.TryGetValue(CurrentInventorySlot, out var item) ? item as EquipmentItemElement : null;

    public Dictionary<int, ItemElement> GetAllItemElements() => items;
    public List<ItemInfo> GetInventoryInfos() => items.Values.OfType<EquipmentItemElement>().Select(item => item.toItemInfo()).ToList();
    public MsgErrorCode CanUseSkill(int skillMasterID) => Current == null ? MsgErrorCode.Skill_NeedCurrentWeaponExist : MsgErrorCode.Success;
    public MsgErrorCode HandleReloadWeapon() => MsgErrorCode.Success;
    public void OnUseSkill(int skillMasterID) => Spend();
    public void OnHitSkill(int skillMasterID) => Spend();
    public void OnUseSkill_SpawnProjectile(int skillMasterID) => Spend();

    private void Spend()
    {
        if (Current is not { } item) return;
        item.SetDurability(item.RemainDurability - 1);
        item.SetAmount(item.RemainAmount - 1);
    }
}

public class DamageAttribute
{
    public DamageAttribute(long damage, long groggyValue, bool critical)
    {
        Damage = damage;
        GroggyValue = groggyValue;
        Critical = critical;
    }

    public long Damage { get; }
    public long GroggyValue { get; }
    public bool Critical { get; }
}

public static class VWorldCombatUtil
{
    /// <summary>
    /// The damage is the skill sequence's own.
    /// </summary>
    public static DamageAttribute? CalculateDamage(VActor attacker, VActor victim, int skillSeqMasterID) =>
        Hub.s?.dataman.ExcelDataManager.GetSkillSequenceInfo(skillSeqMasterID) is { } sequence ? new DamageAttribute(sequence.Damage, 0, false) : null;
}

public class SkillContextBaseInfo
{
    public SkillContextBaseInfo(VCreature actor, SkillInfo skillInfo, long skillSyncID, int targetActorID, List<Vector3> positions,
        PosWithRot basePosition, SkillFlags flags, List<int> targetActorIDs, SkillAnimInfo animInfo)
    {
        Creature = actor;
        SkillInfo = skillInfo;
    }

    public SkillContextBaseInfo(SkillContextBaseInfo other)
    {
        Creature = other.Creature;
        SkillInfo = other.SkillInfo;
    }

    public VCreature Creature { get; }
    public SkillInfo SkillInfo { get; }
}

public interface ISkillContext
{
    SkillContextBaseInfo ContextInfo { get; }
}

public class SkillContext<T> : ISkillContext
{
    public SkillContext(SkillContextBaseInfo contextInfo) => ContextInfo = contextInfo;

    public SkillContextBaseInfo ContextInfo { get; }

    /// <summary>
    /// Each target loses the damage that the combat rules give for this sequence.
    /// </summary>
    public void OnHit(HitInputData targetPack)
    {
        foreach (var target in targetPack.Targets)
        {
            if (VWorldCombatUtil.CalculateDamage(ContextInfo.Creature, target, targetPack.SkillSequenceInfo.MasterID) is { } damage) target.HP -= damage.Damage;
        }
    }
}

/// <summary>
/// Registers for Steam's lobby callbacks when the game creates it.
/// </summary>
public class SteamInviteDispatcher
{
    public SteamInviteDispatcher()
    {
        Callback<LobbyCreated_t>.Create(OnLobbyCreated);
        Callback<LobbyEnter_t>.Create(OnLobbyEntered);
    }

    private void OnLobbyCreated(LobbyCreated_t callback) { }
    private void OnLobbyEntered(LobbyEnter_t callback) { }
}

public class MainMenu
{
    public void Start() { }
}
