/*
 * Stand-in for Steam (the Steamworks client library): the signed-in user, and lobbies with their
 * data in an in-memory table, where only the owner may write and each write raises
 * OnLobbyDataChanged. Only what the plug-in, the other stand-ins and the example call.
 */
using System;
using System.Collections.Generic;
using Steamworks.Data;

namespace Steamworks
{
    public enum Result { None, OK, Fail }

    public struct SteamId
    {
        public ulong Value;
        public bool IsValid => Value != 0;
        public static implicit operator ulong(SteamId id) => id.Value;
        public static implicit operator SteamId(ulong value) => new() { Value = value };
        public override string ToString() => Value.ToString();
    }

    public struct Friend
    {
        public SteamId Id;
    }

    public static class SteamClient
    {
        /// <summary>The signed-in user; 0 when nobody is signed in.</summary>
        public static SteamId SteamId { get; set; }
        public static bool IsValid => SteamId.IsValid;
    }

    public static class SteamMatchmaking
    {
        internal static readonly Dictionary<ulong, (SteamId owner, Dictionary<string, string> data)> Lobbies = new();

        public static event Action<Result, Lobby> OnLobbyCreated;
        public static event Action<Lobby> OnLobbyDataChanged;

        /// <summary>Creates a lobby owned by the signed-in user and reports it through OnLobbyCreated.</summary>
        public static Lobby CreateLobby()
        {
            var lobby = new Lobby((ulong)Lobbies.Count + 109775240000000001UL);
            Lobbies[lobby.Id] = (SteamClient.SteamId, new Dictionary<string, string>());
            OnLobbyCreated?.Invoke(SteamClient.IsValid ? Result.OK : Result.Fail, lobby);
            return lobby;
        }

        internal static void Changed(Lobby lobby) => OnLobbyDataChanged?.Invoke(lobby);
    }
}

namespace Steamworks.Data
{
    public struct Lobby(SteamId id)
    {
        public SteamId Id { get; } = id;
        public Friend Owner => new() { Id = SteamMatchmaking.Lobbies.TryGetValue(Id, out var lobby) ? lobby.owner : default };

        public string GetData(string key) =>
            SteamMatchmaking.Lobbies.TryGetValue(Id, out var lobby) && lobby.data.TryGetValue(key, out var value) ? value : "";

        public bool SetData(string key, string value) => Write(data => data[key] = value);

        public bool DeleteData(string key) => Write(data => data.Remove(key));

        readonly bool Write(Action<Dictionary<string, string>> change)
        {
            if (!SteamMatchmaking.Lobbies.TryGetValue(Id, out var lobby) || (ulong)lobby.owner != SteamClient.SteamId)
                return false;
            change(lobby.data);
            SteamMatchmaking.Changed(this);
            return true;
        }
    }
}
