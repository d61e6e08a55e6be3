/*
 * Each fact sets preferences through Set, builds a World or a bare avatar, drives the game's own
 * inventory, skill and damage methods, and checks gauge, durability, damage, range or slot text
 * against the expected numbers.
 */
using Bifrost.Cooked;
using HarmonyLib;
using Mimic;
using Mimic.Actors;
using ReluProtocol.Enum;
using Xunit;

public sealed class ModTests : GameTest
{
    public ModTests(Game game) : base(game) { }

    /// <summary>
    /// Requires Hub.s to be set; item 2040 is the swatter that every fact uses.
    /// </summary>
    private static ItemEquipmentInfo Swatter => (ItemEquipmentInfo)Hub.s!.dataman.ExcelDataManager.Items[2040];

    /// <summary>
    /// The avatar holding the swatter with the given gauge, shown by a game whose inventory UI is not there yet.
    /// </summary>
    private static (GameMainBase Game, ProtoActor Avatar) Avatar(int gauge)
    {
        var avatar = new ProtoActor { InventoryItems = { new InventoryItem { ItemMasterID = 2040, RemainGauge = gauge } } };
        // Hub.Main is global, so the OnUpdate calls that follow read this game; inventoryui is
        // left unset.
        Hub.Main = new GameMainBase { MyAvatar = avatar };
        return (Hub.Main, avatar);
    }

    /// <summary>
    /// Runs the use, hit and projectile-spawn handlers of skill 10860 in that order, so each
    /// handler's gauge and durability changes apply once.
    /// </summary>
    private static void UseSkills(World world)
    {
        var inventory = world.Player.InventoryControlUnit;
        inventory.OnUseSkill(10860);
        inventory.OnHitSkill(10860);
        inventory.OnUseSkill_SpawnProjectile(10860);
    }

    [Fact]
    public void LoadRegistersTheEntriesFromTheFileAndAppliesEveryPatch()
    {
        // The whole dictionary is compared, so any added, renamed or retyped entry fails this
        // assert.
        Assert.Equal(new Dictionary<string, object?>
        {
            ["Enabled"] = true, ["Unbreakable"] = true, ["InfiniteEnergy"] = true, ["DamageMultiplier"] = 2.5f,
            ["RangeMultiplier"] = 1f, ["CooldownMultiplier"] = 1f, ["ShockDurationMultiplier"] = 1f, ["ShowInfinity"] = true,
        }, Game.Loaded);
        // Patch classes are gathered by attribute and matched against the declaring types of every
        // applied prefix, postfix and finalizer. Set equality fails both on a class that was never
        // applied and on an applied class that lacks the attribute.
        var patchClasses = typeof(WelteNia.ElectricSwatterPlusMod).Assembly.GetTypes().Where(type => type.IsDefined(typeof(HarmonyPatch), false));
        var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .SelectMany(info => info!.Prefixes.Concat(info.Postfixes).Concat(info.Finalizers)).Select(patch => patch.PatchMethod.DeclaringType!);
        Assert.Equal(patchClasses.ToHashSet(), applied.ToHashSet());
    }

    [Fact]
    public void InfiniteEnergyKeepsTheGaugeAndCastsTheGaugeSkillWhenEmpty()
    {
        var world = new World(gauge: 0);
        // Skill 10100 passes with an empty gauge and leaves the amount at 0, while checking 10860
        // raises it to 3.
        Assert.Equal(MsgErrorCode.Success, world.Player.InventoryControlUnit.CanUseSkill(10100));
        Assert.Equal(0, world.Item.RemainAmount);
        Assert.Equal(MsgErrorCode.Success, world.Player.InventoryControlUnit.CanUseSkill(10860));
        Assert.Equal(3, world.Item.RemainAmount);
        UseSkills(world);
        // After the three handlers, durability drops from 10 to 7 but the amount stays at 3.
        Assert.Equal((7, 3), (world.Item.RemainDurability, world.Item.RemainAmount));
        var (_, avatar) = Avatar(0);
        avatar.TryUseEquipSkill(Swatter, avatar.InventoryItems[0], 0);
        // Even with a gauge of 0, the avatar starts casting 10860.
        Assert.Equal(10860, avatar.skillHelper.currentCastingSkillMasterIdCached);
    }

    [Fact]
    public void UnbreakableBlocksOnlyTheSkillHandlersLoss()
    {
        Set("Unbreakable", true);
        var world = new World();
        UseSkills(world);
        // Only the skill handlers are blocked; direct SetDurability calls below still lower and
        // raise the value.
        Assert.Equal(10, world.Item.RemainDurability);
        world.Item.SetDurability(4);
        Assert.Equal(4, world.Item.RemainDurability);
        world.Item.SetDurability(9);
        Assert.Equal(9, world.Item.RemainDurability);
    }

    [Fact]
    public void DamageMultiplierScalesTheSwattersHitsAndCopiesRoundingHalfAwayFromZero()
    {
        Set("DamageMultiplier", 1.5f);
        var world = new World();
        var context = world.Context();
        // A base hit of 10 times 1.5 gives 15; the copied context at sequence 2 must also be
        // scaled, with the half rounded away from zero to 11.
        Assert.Equal(15, world.Hit(context));
        Assert.Equal(11, world.Hit(new SkillContextBaseInfo(context), sequence: 2));
    }

    [Fact]
    public void OtherAttackersItemsAndSkillsKeepNativeDamageAndRange()
    {
        Set("DamageMultiplier", 2f);
        Set("RangeMultiplier", 2f);
        // A VCreature attacker, item 1000, skill 10100 and a direct CalculateDamage call each keep
        // the native 10.
        Assert.Equal(10, new World(player: new VCreature()).Hit());
        var otherItem = new World(item: 1000);
        Assert.Equal(10, otherItem.Hit());
        // For another item, the context holds the shared skill record itself and not a scaled
        // copy.
        Assert.Same(Hub.s!.dataman.ExcelDataManager.Skills[10860], otherItem.Context().SkillInfo);
        Assert.Equal(10, new World().Hit(new World().Context(10100)));
        Assert.Equal(10, VWorldCombatUtil.CalculateDamage(new World().Player, new VActor(), 1)!.Damage);
    }

    [Fact]
    public void RangeMultiplierScalesACopyOfTheSkillInfo()
    {
        Set("RangeMultiplier", 1.5f);
        var shared = Hub.s!.dataman.ExcelDataManager.Skills[10860];
        var info = new World().Context().SkillInfo;
        // 3 × 1.5 = 4.5 and 4 × 1.5 = 6 on the copy, while the shared record keeps 3 and 4.
        Assert.Equal((4.5f, 6f), (info.MaxRange, info.AllowRange));
        Assert.Equal((3f, 4f), (shared.MaxRange, shared.AllowRange));
    }

    [Fact]
    public void InfinityShowsOnTheSlotOnceTheInventoryUiExists()
    {
        var (game, _) = Avatar(2);
        Set("ShowInfinity", true);
        // This first update runs while inventoryui is null, so it has to pass without touching the
        // slots.
        Game.Mod.OnUpdate();
        game.inventoryui = new UIPrefab_Inventory(1);
        Game.Mod.OnUpdate();
        Assert.Equal("∞", game.inventoryui.inventorySlots[0].stackCount.text);
        Set("ShowInfinity", false);
        Game.Mod.OnUpdate();
        // With ShowInfinity off, the slot shows the real gauge again.
        Assert.Equal("2", game.inventoryui.inventorySlots[0].stackCount.text);
    }

    [Fact]
    public void DisabledGivesNativeBehaviourEverywhere()
    {
        // With Enabled off, the other settings have no effect: no refill, no cast on an empty
        // gauge, native damage and range, and the plain count on the slot.
        Set("Enabled", false);
        Set("Unbreakable", true);
        Set("DamageMultiplier", 2f);
        Set("RangeMultiplier", 2f);
        var world = new World(gauge: 0);
        world.Player.InventoryControlUnit.CanUseSkill(10860);
        world.Item.SetAmount(3);
        UseSkills(world);
        Assert.Equal((7, 0), (world.Item.RemainDurability, world.Item.RemainAmount));
        Assert.Equal(10, world.Hit());
        Assert.Equal(3f, world.Context().SkillInfo.MaxRange);
        var (game, avatar) = Avatar(0);
        avatar.TryUseEquipSkill(Swatter, avatar.InventoryItems[0], 0);
        Assert.Equal(0, avatar.skillHelper.currentCastingSkillMasterIdCached);
        game.inventoryui = new UIPrefab_Inventory(1);
        game.UpdateInventoryUI(avatar);
        Assert.Equal("0", game.inventoryui.inventorySlots[0].stackCount.text);
    }
}
