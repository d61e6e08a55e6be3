using Bifrost.ConstEnum;
using Bifrost.Cooked;
using MelonLoader;
using Mimic;
using Mimic.Animation;
using ReluProtocol;
using Steamworks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Loads the mod once per process, as MelonLoader does, from a settings file written here; the game's data is filled
/// through Hub.s and Steam's lobby callbacks reach the game's dispatcher.
/// </summary>
public sealed class Game
{
    public const string Category = "ElectricSwatterPlus";
    public readonly MelonMod Mod;
    public readonly Dictionary<string, object?> Loaded;

    public Game()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(folder, "UserData"));
        File.WriteAllText(Path.Combine(folder, "UserData", "MelonPreferences.cfg"), "[ElectricSwatterPlus]\nDamageMultiplier = 2.5\nUnbreakable = true\n");
        Directory.SetCurrentDirectory(folder);
        Mod = MelonMod.Load(typeof(WelteNia.ElectricSwatterPlusMod).Assembly);
        Loaded = MelonPreferences.GetCategory(Category)!.Entries.ToDictionary(entry => entry.Identifier, entry => entry.BoxedValue);
        Hub.s = new Hub();
        var data = Hub.s.dataman.ExcelDataManager;
        data.Items[2040] = new ItemEquipmentInfo { MasterID = 2040, MaxGauge = 3, SkillList = new[] { new EquipSkill { SkillMasterIDWithGauge = 10860 } } };
        data.Skills[10860] = new SkillInfo { MasterID = 10860, MaxRange = 3, AllowRange = 4 };
        data.Skills[10100] = new SkillInfo { MasterID = 10100, MaxRange = 3, AllowRange = 4 };
        data.SkillSequences[1] = new SkillSequenceInfo { MasterID = 1, Damage = 10 };
        data.SkillSequences[2] = new SkillSequenceInfo { MasterID = 2, Damage = 7 };
        new SteamInviteDispatcher();
    }
}

[CollectionDefinition("Game")]
public sealed class GameCollection : ICollectionFixture<Game> { }

/// <summary>
/// Each test starts from the default preferences and outside any lobby, through the mod's own paths.
/// </summary>
[Collection("Game")]
public abstract class GameTest
{
    protected readonly Game Game;

    protected GameTest(Game game)
    {
        Game = game;
        SteamAPI.RunCallbacks();
        new MainMenu().Start();
        Hub.Main = null;
        foreach (var entry in MelonPreferences.GetCategory(Game.Category)!.Entries)
        {
            if (entry is MelonPreferences_Entry<bool> flag) flag.Value = flag.DefaultValue;
            else if (entry is MelonPreferences_Entry<float> number) number.Value = number.DefaultValue;
        }
    }

    protected static void Set<T>(string name, T value) => MelonPreferences.GetEntry<T>(Game.Category, name)!.Value = value;
}

/// <summary>
/// A server-side player holding one item in slot 0, and a target with 100 HP.
/// </summary>
public sealed class World
{
    public readonly VCreature Player;
    public readonly EquipmentItemElement Item;
    public readonly VActor Target = new() { HP = 100 };

    public World(int item = 2040, int gauge = 3, VCreature? player = null)
    {
        Player = player ?? new VPlayer();
        Item = new EquipmentItemElement(item, 10, gauge);
        Player.InventoryControlUnit.GetAllItemElements()[0] = Item;
    }

    public SkillContextBaseInfo Context(int skill = 10860) =>
        new(Player, Hub.s!.dataman.ExcelDataManager.Skills[skill], 0, 0, new(), new PosWithRot(), SkillFlags.None, new(), new SkillAnimInfo());

    public long Hit(SkillContextBaseInfo? context = null, int sequence = 1)
    {
        var before = Target.HP;
        new SkillContext<UseSkillSig>(context ?? Context()).OnHit(new HitInputData { SkillSequenceInfo = Hub.s!.dataman.ExcelDataManager.SkillSequences[sequence], Targets = { Target } });
        return before - Target.HP;
    }
}
