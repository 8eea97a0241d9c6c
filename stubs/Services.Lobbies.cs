// Stand-in for Unity Lobby (Unity.Services.Lobbies), a game server: one in-memory lobby service
// behind both Lobbies.Instance and LobbyService.Instance. Lobbies get an id and a join code;
// queries, quick join, joins by id or code, updates, leaving and deleting work from the stored
// lobbies and the caller's player id.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Unity.Services.Authentication;
using Unity.Services.Lobbies.Models;

namespace Unity.Services.Lobbies.Models
{
    public class PlayerDataObject
    {
        public enum VisibilityOptions { Public, Member, Private }
        public VisibilityOptions Visibility;
        public string Value;
        public PlayerDataObject(VisibilityOptions visibility, string value = null) { Visibility = visibility; Value = value; }
    }

    public class DataObject
    {
        public enum VisibilityOptions { Public, Member, Private }
        public enum IndexOptions { None, N1 }
        public VisibilityOptions Visibility;
        public string Value;
        public IndexOptions Index;
        public DataObject(VisibilityOptions visibility, string value = null, IndexOptions index = IndexOptions.None) { Visibility = visibility; Value = value; Index = index; }
    }

    public class Player
    {
        public string Id;
        public Dictionary<string, PlayerDataObject> Data;
        public Player(string id = null, Dictionary<string, PlayerDataObject> data = null) { Id = id; Data = data ?? new(); }
    }

    public class Lobby
    {
        public string Id, Name, LobbyCode, HostId;
        public int MaxPlayers;
        public bool IsPrivate, IsLocked;
        public List<Player> Players = new();
        public Dictionary<string, DataObject> Data = new();
        public int AvailableSlots => MaxPlayers - Players.Count;
    }

    public class QueryFilter
    {
        public enum FieldOptions { AvailableSlots, IsLocked, N1 }
        public enum OpOptions { EQ, GT }
        public FieldOptions Field;
        public string Value;
        public OpOptions Op;
        public QueryFilter(FieldOptions field, string value, OpOptions op) { Field = field; Value = value; Op = op; }
    }

    public class CreateLobbyOptions { public bool IsPrivate; public Player Player; public Dictionary<string, DataObject> Data; }
    public class QueryLobbiesOptions { public int Count = 10; public List<QueryFilter> Filters; }
    public class QueryResponse { public List<Lobby> Results; }
    public class JoinLobbyByIdOptions { public Player Player; }
    public class JoinLobbyByCodeOptions { public Player Player; }
    public class QuickJoinLobbyOptions { public List<QueryFilter> Filter; public Player Player; }
    public class UpdateLobbyOptions { public string Name, HostId; public int? MaxPlayers; public bool? IsLocked; }
}

namespace Unity.Services.Lobbies
{
    public class LobbyServiceException : Exception
    {
        public LobbyServiceException(string message) : base(message) { }
    }

    public class Lobbies
    {
        public static readonly Lobbies Instance = new();
        readonly Dictionary<string, Lobby> lobbies = new();
        readonly System.Random random = new();

        Lobbies() => UnityEngine.Host.Resetting += lobbies.Clear;

        static string Caller => AuthenticationService.Instance.PlayerId ?? throw new LobbyServiceException("Not signed in");

        string NewCode(int length, string alphabet) => new(Enumerable.Range(0, length).Select(_ => alphabet[random.Next(alphabet.Length)]).ToArray());

        public Task<Lobby> CreateLobbyAsync(string lobbyName, int maxPlayers, CreateLobbyOptions options = null)
        {
            if (string.IsNullOrWhiteSpace(lobbyName)) throw new LobbyServiceException("Lobby name is required");
            if (maxPlayers < 1 || maxPlayers > 100) throw new LobbyServiceException("Max players must be from 1 to 100");
            var lobby = new Lobby
            {
                Id = NewCode(22, "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789"), LobbyCode = NewCode(6, "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"),
                Name = lobbyName, MaxPlayers = maxPlayers, HostId = Caller, IsPrivate = options?.IsPrivate ?? false,
                Data = options?.Data ?? new()
            };
            lobby.Players.Add(options?.Player ?? new Player(Caller));
            lobbies[lobby.Id] = lobby;
            // Every call returns the stored Lobby object itself, so a caller's edits change the
            // service's state and later reads see later changes. The Lobby service returns a fresh
            // copy with each response.
            return Task.FromResult(lobby);
        }

        static bool Matches(Lobby lobby, QueryFilter f)
        {
            string value = f.Field switch
            {
                QueryFilter.FieldOptions.AvailableSlots => lobby.AvailableSlots.ToString(),
                QueryFilter.FieldOptions.IsLocked => lobby.IsLocked ? "1" : "0",
                _ => lobby.Data.Values.FirstOrDefault(d => d.Index == DataObject.IndexOptions.N1)?.Value
            };
            if (value == null) return false;
            int c = double.Parse(value).CompareTo(double.Parse(f.Value));
            return f.Op == QueryFilter.OpOptions.EQ ? c == 0 : c > 0;
        }

        IEnumerable<Lobby> Open(List<QueryFilter> filters) =>
            lobbies.Values.Where(l => !l.IsPrivate && (filters ?? new()).All(f => Matches(l, f)));

        public Task<QueryResponse> QueryLobbiesAsync(QueryLobbiesOptions options = null) =>
            Task.FromResult(new QueryResponse { Results = Open(options?.Filters).Take(options?.Count ?? 10).ToList() });

        Lobby Find(string lobbyId) => lobbies.TryGetValue(lobbyId ?? "", out var l) ? l : throw new LobbyServiceException("Lobby not found");

        static Task<Lobby> Join(Lobby lobby, Player player)
        {
            player ??= new Player(Caller);
            if (lobby.Players.Any(p => p.Id == player.Id)) return Task.FromResult(lobby);
            if (lobby.IsLocked || lobby.AvailableSlots <= 0) throw new LobbyServiceException("Lobby is locked or full");
            lobby.Players.Add(player);
            return Task.FromResult(lobby);
        }

        public Task<Lobby> JoinLobbyByIdAsync(string lobbyId, JoinLobbyByIdOptions options = null) => Join(Find(lobbyId), options?.Player);

        public Task<Lobby> JoinLobbyByCodeAsync(string lobbyCode, JoinLobbyByCodeOptions options = null) =>
            Join(lobbies.Values.FirstOrDefault(l => l.LobbyCode == lobbyCode) ?? throw new LobbyServiceException("No lobby with that code"), options?.Player);

        public Task<Lobby> QuickJoinLobbyAsync(QuickJoinLobbyOptions options = null) =>
            Join(Open(options?.Filter).FirstOrDefault(l => !l.IsLocked && l.AvailableSlots > 0) ?? throw new LobbyServiceException("No open lobby found"), options?.Player);

        Lobby HostedBy(string lobbyId)
        {
            var lobby = Find(lobbyId);
            return lobby.HostId == Caller ? lobby : throw new LobbyServiceException("Only the host may do that");
        }

        public Task<Lobby> UpdateLobbyAsync(string lobbyId, UpdateLobbyOptions options)
        {
            var lobby = HostedBy(lobbyId);
            lobby.Name = options.Name ?? lobby.Name;
            lobby.MaxPlayers = options.MaxPlayers ?? lobby.MaxPlayers;
            lobby.HostId = options.HostId ?? lobby.HostId;
            lobby.IsLocked = options.IsLocked ?? lobby.IsLocked;
            return Task.FromResult(lobby);
        }

        public Task DeleteLobbyAsync(string lobbyId)
        {
            lobbies.Remove(HostedBy(lobbyId).Id);
            return Task.CompletedTask;
        }

        public Task RemovePlayerAsync(string lobbyId, string playerId)
        {
            var lobby = Find(lobbyId);
            if (playerId != Caller && lobby.HostId != Caller) throw new LobbyServiceException("Only the host may remove others");
            if (lobby.Players.RemoveAll(p => p.Id == playerId) == 0) throw new LobbyServiceException("Player not in lobby");
            if (lobby.Players.Count == 0) lobbies.Remove(lobbyId);
            else if (lobby.HostId == playerId) lobby.HostId = lobby.Players[0].Id;
            return Task.CompletedTask;
        }

        public Task<Lobby> GetLobbyAsync(string lobbyId) => Task.FromResult(Find(lobbyId));

        /// <summary>
        /// A heartbeat only checks that the caller is the host; lobbies here never expire. In the
        /// Lobby service, a lobby that gets no heartbeat becomes inactive and drops out of queries.
        /// </summary>
        public Task SendHeartbeatPingAsync(string lobbyId)
        {
            HostedBy(lobbyId);
            return Task.CompletedTask;
        }

        public Task<Lobby> ReconnectToLobbyAsync(string lobbyId)
        {
            var lobby = Find(lobbyId);
            return Task.FromResult(lobby.Players.Any(p => p.Id == Caller) ? lobby : throw new LobbyServiceException("Not a member"));
        }
    }

    public static class LobbyService
    {
        public static Lobbies Instance => Lobbies.Instance;
    }
}
