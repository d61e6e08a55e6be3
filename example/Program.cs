// The host's part: loads the built mod as MelonLoader does, with the settings of UserData/MelonPreferences.cfg in the
// working folder, uses the swatter's charged skill in a small world, then hosts a Steam lobby.
using Bifrost.ConstEnum;
using Bifrost.Cooked;
using MelonLoader;
using Mimic;
using Mimic.Actors;
using ReluProtocol;
using Steamworks;
using System.Globalization;
using System.Reflection;

var mod = MelonMod.Load(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "ElectricSwatterPlus.dll")));
for (var frame = 0; frame < 3; frame++) mod.OnUpdate();
Console.WriteLine($"{mod.Info.Name} {mod.Info.Version}");
foreach (var entry in MelonPreferences.GetCategory(mod.Info.Name)!.Entries)
    Console.WriteLine($"  {entry.Identifier} = {Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture)}");

Hub.s = new Hub();
var data = Hub.s.dataman.ExcelDataManager;
var swatter = new ItemEquipmentInfo { MasterID = 2040, MaxGauge = 3, SkillList = new[] { new EquipSkill { SkillMasterIDWithGauge = 10860 } } };
data.Items[2040] = swatter;
data.Skills[10860] = new SkillInfo { MasterID = 10860, MaxRange = 3, AllowRange = 4 };
data.SkillSequences[1] = new SkillSequenceInfo { MasterID = 1, Damage = 10 };
var player = new VPlayer();
var item = new EquipmentItemElement(2040, 10, swatter.MaxGauge);
player.InventoryControlUnit.GetAllItemElements()[0] = item;
var target = new VActor { HP = 100 };
var avatar = new ProtoActor { InventoryItems = { new InventoryItem { ItemMasterID = 2040, RemainGauge = item.RemainAmount } } };
Hub.Main = new GameMainBase { MyAvatar = avatar, inventoryui = new UIPrefab_Inventory(1) };

Console.WriteLine($"Before: durability {item.RemainDurability}, gauge {item.RemainAmount}");
avatar.TryUseEquipSkill(swatter, avatar.InventoryItems[0], 0);
var skill = avatar.skillHelper.currentCastingSkillMasterIdCached;
if (skill != 0 && player.InventoryControlUnit.CanUseSkill(skill) == ReluProtocol.Enum.MsgErrorCode.Success)
{
    player.InventoryControlUnit.OnUseSkill(skill);
    var context = new SkillContextBaseInfo(player, data.Skills[skill], 0, 0, new(), new PosWithRot(), SkillFlags.None, new(), new());
    new SkillContext<UseSkillSig>(context).OnHit(new HitInputData { SkillSequenceInfo = data.SkillSequences[1], Targets = { target } });
    player.InventoryControlUnit.OnHitSkill(skill);
    Console.WriteLine($"Charged skill {skill}: damage {100 - target.HP}, range {context.SkillInfo.MaxRange} (allow {context.SkillInfo.AllowRange})");
}
Console.WriteLine($"After: durability {item.RemainDurability}, gauge {item.RemainAmount}");
avatar.InventoryItems[0].RemainGauge = item.RemainAmount;
Hub.Main.UpdateInventoryUI(avatar);
Console.WriteLine($"Slot label: {Hub.Main.inventoryui.inventorySlots[0].stackCount.text}");

new SteamInviteDispatcher();
var lobby = SteamStandIn.CreateLobby(SteamUser.GetSteamID());
SteamAPI.RunCallbacks();
foreach (var key in new[] { "weltenia.electricswatterplus.settings.v1", "weltenia.electricswatterplus.settings.v1.extended" })
    Console.WriteLine($"Lobby {lobby} {key}:\n  " + SteamMatchmaking.GetLobbyData(lobby, key).Replace("\n", "\n  "));
