// Stand-in for Steamworks.NET (not served; Steam is a sign-in and lobby service and is not rebuilt). Lobbies live in
// memory with an owner, members and key/value data; callbacks wait in a queue until SteamAPI.RunCallbacks, as the
// game gets them from Steam. SteamStandIn plays Steam's servers and the other players for a caller.
namespace Steamworks
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public struct CSteamID : IEquatable<CSteamID>
    {
        public static readonly CSteamID Nil = new CSteamID(0);
        public ulong m_SteamID;

        public CSteamID(ulong id) => m_SteamID = id;

        public static bool operator ==(CSteamID a, CSteamID b) => a.m_SteamID == b.m_SteamID;
        public static bool operator !=(CSteamID a, CSteamID b) => a.m_SteamID != b.m_SteamID;
        public bool Equals(CSteamID other) => m_SteamID == other.m_SteamID;
        public override bool Equals(object? obj) => obj is CSteamID other && Equals(other);
        public override int GetHashCode() => m_SteamID.GetHashCode();
        public override string ToString() => m_SteamID.ToString();
    }

    public enum EResult { k_EResultOK = 1, k_EResultFail = 2 }

    public struct LobbyCreated_t
    {
        public EResult m_eResult;
        public ulong m_ulSteamIDLobby;
    }

    public struct LobbyEnter_t
    {
        public ulong m_ulSteamIDLobby;
        public uint m_EChatRoomEnterResponse;
    }

    public struct LobbyDataUpdate_t
    {
        public ulong m_ulSteamIDLobby;
        public ulong m_ulSteamIDMember;
        public byte m_bSuccess;
    }

    public sealed class Callback<T>
    {
        private static readonly List<Action<T>> Handlers = new();

        private Callback() { }

        public static Callback<T> Create(Action<T> func)
        {
            Handlers.Add(func);
            return new Callback<T>();
        }

        internal static void Post(T data) => SteamAPI.Pending.Enqueue(() => Handlers.ToList().ForEach(handler => handler(data)));
    }

    public static class SteamAPI
    {
        internal static readonly Queue<Action> Pending = new();

        public static void RunCallbacks()
        {
            while (Pending.Count > 0) Pending.Dequeue()();
        }
    }

    public static class SteamUser
    {
        public static CSteamID GetSteamID() => SteamStandIn.LocalPlayer;
    }

    public static class SteamMatchmaking
    {
        public static CSteamID GetLobbyOwner(CSteamID steamIDLobby) =>
            SteamStandIn.Lobbies.TryGetValue(steamIDLobby, out var lobby) ? lobby.Owner : CSteamID.Nil;

        public static string GetLobbyData(CSteamID steamIDLobby, string pchKey) =>
            SteamStandIn.Lobbies.TryGetValue(steamIDLobby, out var lobby) && lobby.Data.TryGetValue(pchKey, out var value) ? value : "";

        public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue) =>
            SteamStandIn.SetLobbyData(SteamUser.GetSteamID(), steamIDLobby, pchKey, pchValue);

        /// <summary>
        /// When the owner leaves, the first remaining member owns the lobby.
        /// </summary>
        public static void LeaveLobby(CSteamID steamIDLobby)
        {
            if (!SteamStandIn.Lobbies.TryGetValue(steamIDLobby, out var lobby)) return;
            lobby.Members.Remove(SteamUser.GetSteamID());
            if (lobby.Owner == SteamUser.GetSteamID()) SteamStandIn.SetLobbyOwner(steamIDLobby, lobby.Members.FirstOrDefault());
        }
    }

    public static class SteamStandIn
    {
        public static readonly CSteamID LocalPlayer = new CSteamID(76561197960265729);
        internal static readonly Dictionary<CSteamID, Lobby> Lobbies = new();
        private static ulong lastLobby = 109775240000000000;

        internal sealed class Lobby
        {
            internal CSteamID Owner;
            internal readonly List<CSteamID> Members = new();
            internal readonly Dictionary<string, string> Data = new();
        }

        /// <summary>
        /// A lobby that the local player creates is entered at once, as Steam reports it.
        /// </summary>
        public static CSteamID CreateLobby(CSteamID owner)
        {
            var id = new CSteamID(++lastLobby);
            Lobbies.Add(id, new Lobby { Owner = owner, Members = { owner } });
            if (owner != LocalPlayer) return id;
            Callback<LobbyCreated_t>.Post(new LobbyCreated_t { m_eResult = EResult.k_EResultOK, m_ulSteamIDLobby = id.m_SteamID });
            Callback<LobbyEnter_t>.Post(new LobbyEnter_t { m_ulSteamIDLobby = id.m_SteamID, m_EChatRoomEnterResponse = 1 });
            return id;
        }

        public static void JoinLobby(CSteamID lobby)
        {
            Lobbies[lobby].Members.Add(LocalPlayer);
            Callback<LobbyEnter_t>.Post(new LobbyEnter_t { m_ulSteamIDLobby = lobby.m_SteamID, m_EChatRoomEnterResponse = 1 });
        }

        /// <summary>
        /// Only the owner may write a lobby's data.
        /// </summary>
        public static bool SetLobbyData(CSteamID member, CSteamID lobby, string key, string value)
        {
            if (!Lobbies.TryGetValue(lobby, out var found) || found.Owner != member) return false;
            found.Data[key] = value;
            Updated(lobby);
            return true;
        }

        public static void SetLobbyOwner(CSteamID lobby, CSteamID owner)
        {
            Lobbies[lobby].Owner = owner;
            Updated(lobby);
        }

        private static void Updated(CSteamID lobby) =>
            Callback<LobbyDataUpdate_t>.Post(new LobbyDataUpdate_t { m_ulSteamIDLobby = lobby.m_SteamID, m_ulSteamIDMember = lobby.m_SteamID, m_bSuccess = 1 });
    }
}
