using Steamworks;
using Xunit;

/// <summary>
/// Host and client sessions through Steam's lobby callbacks, seen in the damage that a swatter hit deals (10 native).
/// </summary>
public sealed class LobbyTests : GameTest
{
    private const string Legacy = "weltenia.electricswatterplus.settings.v1", Extended = Legacy + ".extended";
    private const string Values = "Enabled\ttrue\nUnbreakable\tfalse\nInfiniteEnergy\ttrue\nDamageMultiplier\t{0}\nRangeMultiplier\t1\nCooldownMultiplier\t1\nShockDurationMultiplier\t1";
    private static readonly CSteamID Host = new(76561197960265730), Other = new(76561197960265731);

    public LobbyTests(Game game) : base(game) { }

    private static string Payload(int damage) => string.Format(Values, damage);

    /// <summary>
    /// The local player joins a lobby that the host made with the given data.
    /// </summary>
    private static CSteamID Join(params (string Key, string Value)[] data)
    {
        var lobby = SteamStandIn.CreateLobby(Host);
        foreach (var (key, value) in data) SteamStandIn.SetLobbyData(Host, lobby, key, value);
        SteamStandIn.JoinLobby(lobby);
        SteamAPI.RunCallbacks();
        return lobby;
    }

    private static long Damage() => new World().Hit();

    [Fact]
    public void HostPublishesItsValuesAndRepublishesALiveChange()
    {
        Set("DamageMultiplier", 2f);
        var lobby = SteamStandIn.CreateLobby(SteamUser.GetSteamID());
        SteamAPI.RunCallbacks();
        Assert.Equal("1\n" + Payload(2), SteamMatchmaking.GetLobbyData(lobby, Legacy));
        Assert.Equal("2\t1\n" + Payload(2), SteamMatchmaking.GetLobbyData(lobby, Extended));
        Set("DamageMultiplier", 3f);
        Thread.Sleep(1100);
        Game.Mod.OnUpdate();
        Assert.Equal("2\t2\n" + Payload(3), SteamMatchmaking.GetLobbyData(lobby, Extended));
        Assert.Equal("1\n" + Payload(2), SteamMatchmaking.GetLobbyData(lobby, Legacy));
        Assert.Equal(30, Damage());
    }

    [Fact]
    public void ClientTakesTheExtendedKeyFirstAndTheLegacyKeyOtherwise()
    {
        Join((Legacy, "1\n" + Payload(2)), (Extended, "2\t1\n" + Payload(3)));
        Assert.Equal(30, Damage());
        new MainMenu().Start();
        Join((Legacy, "1\n" + Payload(2)));
        Assert.Equal(20, Damage());
    }

    [Fact]
    public void ClientWithoutOrWithMalformedHostDataGetsVanillaValues()
    {
        Set("DamageMultiplier", 2f);
        var lobby = Join();
        Assert.Equal(10, Damage());
        SteamMatchmaking.LeaveLobby(lobby);
        Join((Extended, "2\t1\nDamageMultiplier\tmany"));
        Assert.Equal(10, Damage());
    }

    [Fact]
    public void ClientFollowsOnlyAHigherRevision()
    {
        var lobby = Join((Extended, "2\t1\n" + Payload(3)));
        SteamStandIn.SetLobbyData(Host, lobby, Extended, "2\t2\n" + Payload(4));
        SteamAPI.RunCallbacks();
        Assert.Equal(40, Damage());
        SteamStandIn.SetLobbyData(Host, lobby, Extended, "2\t2\n" + Payload(5));
        SteamAPI.RunCallbacks();
        Assert.Equal(40, Damage());
    }

    [Fact]
    public void AnOwnerChangeRevokesTheHostsLiveValues()
    {
        var lobby = Join((Extended, "2\t1\n" + Payload(3)));
        SteamStandIn.SetLobbyOwner(lobby, Other);
        SteamAPI.RunCallbacks();
        Assert.Equal(10, Damage());
    }

    [Fact]
    public void LeavingTheLobbyOrReachingTheMainMenuRestoresLocalValues()
    {
        Set("DamageMultiplier", 2f);
        var lobby = Join((Extended, "2\t1\n" + Payload(3)));
        SteamMatchmaking.LeaveLobby(lobby);
        Assert.Equal(20, Damage());
        Join((Extended, "2\t1\n" + Payload(3)));
        new MainMenu().Start();
        Assert.Equal(20, Damage());
    }

    [Fact]
    public void AnInvalidLocalValueFallsBackToTheDefaultWithOneWarning()
    {
        Set("DamageMultiplier", 50f);
        var console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try
        {
            Assert.Equal(10, Damage());
            Assert.Equal(10, Damage());
        }
        finally
        {
            Console.SetOut(console);
        }
        Assert.Single(log.ToString().Split('\n'), line => line.Contains("[WARNING] Invalid local setting DamageMultiplier"));
    }
}
