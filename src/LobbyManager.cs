/*
 * Wraps the lobby and relay services in static methods that keep the active lobby in CurrentLobby.
 * Creating, querying and joining first consult a rate limiter, and leaving waits on one. After a
 * create or join, a refresh loop re-fetches CurrentLobby every two seconds and raises
 * CurrentLobbyRefreshed, or raises LobbyConnectionLost when a fetch returns null or throws.
 * Creating also starts a heartbeat loop. The allocation variants set up the UnityTransport with
 * relay data: the host from its own allocation, clients from the join code stored in the lobby.
 * Leaving cancels both loops through their token sources and shuts down the NetworkManager.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Unity.Netcode.Transports.UTP;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Lobbies;
using Unity.Services.Lobbies.Models;
using Unity.Services.Leaderboards;
using UnityEngine;
using Unity.Netcode;
using System;
using System.Threading;
using Unity.Services.Relay;
using Match = System.Text.RegularExpressions.Match;
using Regex = System.Text.RegularExpressions.Regex;
using Unity.Services.Relay.Models;

public static class LobbyManager
{
    /// <summary>
    /// Set by the create, join, update, refresh and reconnect paths and cleared by ResetStatics or
    /// a successful leave; null means not in a lobby, which InLobby reports and both loops test.
    /// </summary>
    public static Lobby CurrentLobby;
    public static bool InLobby => CurrentLobby != null;
    private static UnityTransport transport;
    /// <summary>
    /// Looks up the scene's UnityTransport on first read and caches it; after ResetStatics sets it
    /// to null, the next read searches the scene again.
    /// </summary>
    private static UnityTransport Transport
    {
        get
        {
            if (transport == null)
                return transport = UnityEngine.Object.FindObjectOfType<UnityTransport>();
            else
                return transport;
        }

        set
        {
            transport = value;
        }
    }

    /// <summary>
    /// Heartbeat and PeriodicallyRefreshLobby replace these sources on each call; the leave methods
    /// cancel whichever source is current, which stops the loop that created it.
    /// </summary>
    private static CancellationTokenSource heartbeatSource;
    private static CancellationTokenSource updateLobbySource;
    private static CancellationTokenSource reconnectionSource;

    private static Task heartBeatTask;
    private static Task reconnectionTask;
    /// <summary>
    /// All intervals are in seconds and multiplied by 1000 for Task.Delay. With
    /// ReconnectionInterval 30 and ReconnectionRate 2, the reconnect loop makes at most 15
    /// attempts.
    /// </summary>
    const int HeartbeatInterval = 15;
    const int LobbyRefreshRate = 2;
    public const int ReconnectionInterval = 30;
    const int ReconnectionRate = 2;

    /// <summary>
    /// The bool is true when the refresh loop was started by a create method and false when started
    /// by a join.
    /// </summary>
    public static event Action<Lobby, bool> CurrentLobbyRefreshed;
    public static event Action LobbyConnectionLost;
    public static event Action LobbyConnectionFound;

    /// <summary>
    /// Shuts down and forgets the cached transport, so a later Transport read finds a fresh one,
    /// then clears CurrentLobby; the loop sources are not cancelled here, but both loops test
    /// CurrentLobby for null at the top of each pass.
    /// </summary>
    public static void ResetStatics()
    {
        if (Transport != null)
        {
            Transport.Shutdown();
            Transport = null;
        }
        CurrentLobby = null;
    }

    /// <summary>
    /// Builds the player data sent with every create and join: only the display name under
    /// DisplayName, readable by lobby members. It reads user.DisplayName.Value, so user must not be
    /// null.
    /// </summary>
    private static Dictionary<string, PlayerDataObject> CreateInitialPlayerData(LocalPlayer user)
    {
        Dictionary<string, PlayerDataObject> data = new();

        PlayerDataObject displayNameData = new(PlayerDataObject.VisibilityOptions.Member, user.DisplayName.Value);
        data.Add("DisplayName", displayNameData);

        return data;
    }

    #region lobby_creation

    /// <summary>
    /// Checks the relay limiter, then the lobby limiter, and returns null if either is cooling
    /// down. It then allocates a relay for MaxPlayers, fetches its join code, creates the lobby
    /// with that code under JoinKey and points the transport at the host allocation. The heartbeat
    /// and the host refresh loop start only after the lobby exists. Service exceptions are not
    /// caught here and reach the caller.
    /// </summary>
    public static async Task<Lobby> CreateLobbyWithAllocation(LobbyData data, LocalPlayer localUser)
    {
        if (createRelayCooldown.IsCoolingDown)
            return null;
        await createRelayCooldown.QueueUntilCooldown();
        if (createLobbyCooldown.IsCoolingDown)
            return null;
        await createLobbyCooldown.QueueUntilCooldown();
        var allocation = await RelayService.Instance.CreateAllocationAsync(data.MaxPlayers);
#pragma warning disable 618
        var codeAllocation = await RelayService.Instance.GetJoinCodeAsync(allocation.AllocationId);
        var playerId = Authentication.PlayerId;

        // JoinKey holds the relay join code and only members can read it. GameTypeKey is the game
        // type as a public value indexed as N1, which quick-join filters match against.
        CreateLobbyOptions options = new()
        {
            IsPrivate = data.IsPrivate,
            Player = new Player(id: playerId, data: CreateInitialPlayerData(localUser)),
            Data = new Dictionary<string, DataObject>()
            {
                {
                    Constants.JoinKey, new DataObject(
                        visibility: DataObject.VisibilityOptions.Member,
                        value: codeAllocation)
                },
                {
                    Constants.GameTypeKey, new DataObject(
                        visibility: DataObject.VisibilityOptions.Public,
                        value: ((int)data.Type).ToString(),
                        index: DataObject.IndexOptions.N1)
                },
            }
        };
        CurrentLobby = await Lobbies.Instance.CreateLobbyAsync(data.Name, data.MaxPlayers, options);

        Transport.SetHostRelayData(allocation.RelayServer.IpV4, (ushort)allocation.RelayServer.Port,
            allocation.AllocationIdBytes, allocation.Key, allocation.ConnectionData, false);

        StartHeartBeat();
        PeriodicallyRefreshLobby(true);

        return CurrentLobby;
    }

    /// <summary>
    /// Works like CreateLobbyWithAllocation without relay: the lobby carries only the public game
    /// type, with no JoinKey for joiners to read, and the transport is left untouched.
    /// </summary>
    public static async Task<Lobby> CreateLobbyAsync(LobbyData data, LocalPlayer localUser)
    {
        if (createLobbyCooldown.IsCoolingDown)
            return null;
        await createLobbyCooldown.QueueUntilCooldown();
        var playerId = AuthenticationService.Instance.PlayerId;

        CreateLobbyOptions options = new()
        {
            IsPrivate = data.IsPrivate,
            Player = new Player(id: playerId, data: CreateInitialPlayerData(localUser)),
            Data = new Dictionary<string, DataObject>()
            {
                {
                    Constants.GameTypeKey, new DataObject(
                        visibility: DataObject.VisibilityOptions.Public,
                        value: ((int)data.Type).ToString(),
                        index: DataObject.IndexOptions.N1)

                },
            }
        };
        CurrentLobby = await LobbyService.Instance.CreateLobbyAsync(data.Name, data.MaxPlayers, options);

        StartHeartBeat();
        PeriodicallyRefreshLobby(true);

        return CurrentLobby;
    }
    #endregion
    #region lobby query

    /// <summary>
    /// Returns up to 15 lobbies that have a free slot and are not locked, or null when the query
    /// limiter is cooling down; exceptions from the query reach the caller.
    /// </summary>
    public static async Task<List<Lobby>> GatherLobbies()
    {
        if (queryLobbyCooldown.IsCoolingDown)
            return null;
        await queryLobbyCooldown.QueueUntilCooldown();
        QueryLobbiesOptions options = new QueryLobbiesOptions()
        {
            Count = 15,
            // Filter for open lobbies only
            Filters = new List<QueryFilter>()
            {
                new QueryFilter(
                    field: QueryFilter.FieldOptions.AvailableSlots,
                    op: QueryFilter.OpOptions.GT,
                    value: "0"),
                new QueryFilter(
                    field: QueryFilter.FieldOptions.IsLocked,
                    op: QueryFilter.OpOptions.EQ,
                    value: "0")
            },
        };
        var response = await Lobbies.Instance.QueryLobbiesAsync(options);
        return response.Results;
    }
    #endregion
    #region lobby_join

    /// <summary>
    /// A non-empty lobbyId takes precedence; lobbyCode is used only when lobbyId is null or empty.
    /// Only the member refresh loop starts here: no heartbeat and no relay join, so the transport
    /// is not configured. Exceptions reach the caller.
    /// </summary>
    public static async Task<Lobby> JoinLobbyAsync(string lobbyId, string lobbyCode, LocalPlayer localUser)
    {
        if (joinLobbyCooldown.IsCoolingDown)
            return null;
        await joinLobbyCooldown.QueueUntilCooldown();
        var playerId = AuthenticationService.Instance.PlayerId;

        Dictionary<string, PlayerDataObject> playerData = CreateInitialPlayerData(localUser);

        if (!string.IsNullOrEmpty(lobbyId))
        {
            JoinLobbyByIdOptions options = new()
            {
                Player = new Player(id: playerId, data: playerData)
            };

            CurrentLobby = await LobbyService.Instance.JoinLobbyByIdAsync(lobbyId, options);
        }
        else
        {
            JoinLobbyByCodeOptions options = new()
            {
                Player = new Player(id: playerId, data: playerData)
            };

            CurrentLobby = await LobbyService.Instance.JoinLobbyByCodeAsync(lobbyCode, options);
        }

        PeriodicallyRefreshLobby();
        return CurrentLobby;
    }
    /// <summary>
    /// Both the relay and lobby limiters must be free, or null is returned. Any failure while
    /// joining, reading the join code or joining the relay is logged and turns into a null result.
    /// </summary>
    public static async Task<Lobby> JoinLobbyWithAllocation(string lobbyId, string lobbyCode, LocalPlayer localUser)
    {
        if (joinRelayCooldown.IsCoolingDown)
            return null;
        await joinRelayCooldown.QueueUntilCooldown();
        if (joinLobbyCooldown.IsCoolingDown)
            return null;
        await joinLobbyCooldown.QueueUntilCooldown();
        try
        {
            var playerId = AuthenticationService.Instance.PlayerId;

            Dictionary<string, PlayerDataObject> playerData = CreateInitialPlayerData(localUser);

            if (!string.IsNullOrEmpty(lobbyId))
            {
                JoinLobbyByIdOptions options = new()
                {
                    Player = new Player(id: playerId, data: playerData)
                };

                CurrentLobby = await LobbyService.Instance.JoinLobbyByIdAsync(lobbyId, options);
            }
            else
            {
                JoinLobbyByCodeOptions options = new()
                {
                    Player = new Player(id: playerId, data: playerData)
                };

                CurrentLobby = await LobbyService.Instance.JoinLobbyByCodeAsync(lobbyCode, options);
            }

            // The relay join code is read from the member-only JoinKey entry, so it is only available
            // after the lobby join above succeeds.
            JoinAllocation allocation = await RelayService.Instance.JoinAllocationAsync(CurrentLobby.Data[Constants.JoinKey].Value);

            // Unlike the host-side SetHostRelayData call, the client data also carries
            // HostConnectionData from the join allocation.
            Transport.SetClientRelayData(allocation.RelayServer.IpV4, (ushort)allocation.RelayServer.Port,
                allocation.AllocationIdBytes, allocation.Key, allocation.ConnectionData, allocation.HostConnectionData, false);

            PeriodicallyRefreshLobby();
            return CurrentLobby;
        }
        catch (Exception e)
        {
            Debug.LogError(e);
            // A lobby joined before the relay failed is left again.
            if (InLobby) await LeaveLobbyAsync();
            return null;
        }
    }

    /// <summary>
    /// Lets the lobby service pick a lobby matching the filters from LobbyTypeToFilters, then reads
    /// its JoinKey as in JoinLobbyWithAllocation. The matched lobby therefore needs a JoinKey
    /// entry; if reading it fails, the exception is caught and handled like any other failure.
    /// </summary>
    public static async Task<Lobby> QuickJoinLobbyAsync(LocalPlayer localUser, GameType limitToColor = GameType.Regular)
    {
        if (quickJoinCooldown.IsCoolingDown)
            return null;
        await quickJoinCooldown.QueueUntilCooldown();
        try
        {
            var filters = LobbyTypeToFilters(limitToColor);
            var playerId = AuthenticationService.Instance.PlayerId;

            var options = new QuickJoinLobbyOptions
            {
                Filter = filters,
                Player = new Player(id: playerId, data: CreateInitialPlayerData(localUser))
            };

            CurrentLobby = await LobbyService.Instance.QuickJoinLobbyAsync(options);
            JoinAllocation allocation = await RelayService.Instance.JoinAllocationAsync(CurrentLobby.Data[Constants.JoinKey].Value);

            Transport.SetClientRelayData(allocation.RelayServer.IpV4, (ushort)allocation.RelayServer.Port,
                allocation.AllocationIdBytes, allocation.Key, allocation.ConnectionData, allocation.HostConnectionData, false);
            PeriodicallyRefreshLobby();
            return CurrentLobby;
        }
        catch (Exception e)
        {
            Debug.LogError(e);
            // A lobby joined before the relay failed is left again.
            if (InLobby) await LeaveLobbyAsync();
            return null;
        }
    }

    #endregion
    #region lobby_modify

    /// <summary>
    /// A maxPlayers of 1 or less is passed as null: for example, 0 sends null and 4 sends 4. HostId
    /// is set to the local player and the returned lobby replaces CurrentLobby. No rate limiter is
    /// consulted here.
    /// </summary>
    public static async Task UpdateLobbyDataAsync(string lobbyId, string lobbyName, int maxPlayers)
    {
        var options = new UpdateLobbyOptions()
        {
            Name = lobbyName,
            MaxPlayers = maxPlayers > 1 ? maxPlayers : null,
            HostId = AuthenticationService.Instance.PlayerId,
        };
        CurrentLobby = await LobbyService.Instance.UpdateLobbyAsync(lobbyId, options);

    }
    #endregion
    #region lobby_leave
    /// <summary>
    /// Waits on both limiters before checking InLobby, so it may wait even with nothing to leave.
    /// The host deletes the lobby and anyone else removes only themselves. CurrentLobby is cleared
    /// only if the service call succeeds; a failure is logged and the NetworkManager is still shut
    /// down.
    /// </summary>
    public static async Task LeaveOrDeleteLobbyAsync()
    {
        await leaveLobbyOrRemovePlayer.QueueUntilCooldown();
        await deleteLobbyCooldown.QueueUntilCooldown();

        if (!InLobby)
            return;
        // Cancelling before the service call stops both loops whether or not the call below
        // succeeds.
        heartbeatSource?.Cancel();
        updateLobbySource?.Cancel();

        try
        {
            if (CurrentLobby.HostId == Authentication.PlayerId)
                await Lobbies.Instance.DeleteLobbyAsync(CurrentLobby.Id);
            else
                await Lobbies.Instance.RemovePlayerAsync(CurrentLobby.Id, Authentication.PlayerId);

            CurrentLobby = null;
        }
        catch (Exception e)
        {
            Debug.LogError(e);
        }

        if (NetworkManager.Singleton != null)
            NetworkManager.Singleton.Shutdown();
    }
    /// <summary>
    /// Removes only the local player, even when they host. The join paths call this to back out of
    /// a lobby after a relay failure.
    /// </summary>
    public static async Task LeaveLobbyAsync()
    {
        await leaveLobbyOrRemovePlayer.QueueUntilCooldown();

        if (!InLobby)
            return;
        heartbeatSource?.Cancel();
        updateLobbySource?.Cancel();

        try
        {
            await Lobbies.Instance.RemovePlayerAsync(CurrentLobby.Id, Authentication.PlayerId);

            CurrentLobby = null;
        }
        catch (Exception e)
        {
            Debug.LogError(e);
        }

        if (NetworkManager.Singleton != null)
            NetworkManager.Singleton.Shutdown();
    }
    #endregion
    

    #region helpers

    /// <summary>
    /// For Color, adds one filter requiring N1, where the create methods store the game type, to
    /// equal the Color value. Any other type yields an empty list, which puts no constraint on the
    /// game type.
    /// </summary>
    static List<QueryFilter> LobbyTypeToFilters(GameType limitToColor)
    {
        var filters = new List<QueryFilter>();

        if (limitToColor == GameType.Color)
            filters.Add(new QueryFilter(QueryFilter.FieldOptions.N1, ((int)GameType.Color).ToString(),
                                        QueryFilter.OpOptions.EQ));


        return filters;
    }

    /// <summary>
    /// Each limiter guards one kind of service call. The create, join and query methods return null
    /// when their limiter reports IsCoolingDown; otherwise, like the leave methods, they await
    /// QueueUntilCooldown before calling the service.
    /// </summary>
    static ServiceRateLimiter queryLobbyCooldown = new(1, 1f);
    static ServiceRateLimiter createLobbyCooldown = new(2, 6f);
    static ServiceRateLimiter joinLobbyCooldown = new(2, 6f);
    static ServiceRateLimiter quickJoinCooldown = new(1, 10f);
    static ServiceRateLimiter deleteLobbyCooldown = new(2, 1f);
    static ServiceRateLimiter updateLobbyCooldown = new(5, 5f);
    static ServiceRateLimiter leaveLobbyOrRemovePlayer = new(5, 1f);
    static ServiceRateLimiter createRelayCooldown = new(1, 1f);
    static ServiceRateLimiter joinRelayCooldown = new(1, 1f);
    static ServiceRateLimiter heartBeatCooldown = new(5, 30f);
    #endregion
    #region heartbeat

    /// <summary>
    /// Tries ReconnectToLobbyAsync every ReconnectionRate seconds until one returns a lobby,
    /// StopReconnecting cancels, or the ReconnectionInterval budget runs out. On success it stores
    /// the lobby, raises LobbyConnectionFound and cancels its own source to end the loop.
    /// CurrentLobby.Id is read inside the try, so a null CurrentLobby only produces logged errors
    /// until the budget ends.
    /// </summary>
    public static async void PeriodicallyReconnectToLobby()
    {
        int reconnectionTime = ReconnectionInterval;
        reconnectionSource = new();

        await Task.Delay(1000 * ReconnectionRate);
        while (!reconnectionSource.IsCancellationRequested && reconnectionTime > 0)
        {
            try
            {
                var fetchedLobby = await LobbyService.Instance.ReconnectToLobbyAsync(CurrentLobby.Id);

                if (fetchedLobby != null)
                {
                    CurrentLobby = fetchedLobby;
                    LobbyConnectionFound?.Invoke();
                    reconnectionSource.Cancel();
                }
            }
            catch (Exception e)
            {
                // A failed attempt is tried again after the delay.
                Debug.LogError(e);
            }

            await Task.Delay(1000 * ReconnectionRate);
            // Starting from 30, the budget drops by 2 after each attempt and its trailing delay,
            // so the loop ends after the 15th attempt, at least 32 seconds after the call.
            reconnectionTime -= ReconnectionRate;
            Debug.Log("Reconnecting lobby");
        }
    }

    public static void StopReconnecting()
    {
        reconnectionSource?.Cancel();
    }
    /// <summary>
    /// Callers cannot await this async void loop. The first fetch comes after one delay, and each
    /// later fetch comes LobbyRefreshRate seconds after the previous one. A null result raises
    /// LobbyConnectionLost and breaks out of the loop.
    /// </summary>
    static async void PeriodicallyRefreshLobby(bool isHost = false)
    {
        // Kept locally, so a later call's new source does not revive this loop once cancelled.
        var source = updateLobbySource = new();
        await Task.Delay(1000 * LobbyRefreshRate);
        while (!source.IsCancellationRequested && CurrentLobby != null)
        {
            try
            {
                var fetchedLobby = await Lobbies.Instance.GetLobbyAsync(CurrentLobby.Id);
                if (fetchedLobby == null)
                {
                    LobbyConnectionLost?.Invoke();
                    break;
                }
                CurrentLobby = fetchedLobby;
                CurrentLobbyRefreshed?.Invoke(CurrentLobby, isHost);


                await Task.Delay(1000 * LobbyRefreshRate);
            }
            catch (Exception e)
            {
                // The catch does not break, so cancelling its own source is what ends the loop at
                // the next while test.
                source.Cancel();
                LobbyConnectionLost?.Invoke();
                Debug.LogError(e);

            }
        }
    }

    /// <summary>
    /// Keeps the running Heartbeat task without awaiting it, so the create methods return while
    /// pings continue; an exception from a ping ends the loop and is held in heartBeatTask.
    /// </summary>
    static void StartHeartBeat()
    {
        heartBeatTask = Heartbeat();
    }

    /// <summary>
    /// Pings at once, then every HeartbeatInterval seconds, until its source is cancelled or
    /// CurrentLobby is null.
    /// </summary>
    static async Task Heartbeat()
    {
        // Kept locally, so a later call's new source does not revive this loop once cancelled.
        var source = heartbeatSource = new();
        while (!source.IsCancellationRequested && CurrentLobby != null)
        {
            await Lobbies.Instance.SendHeartbeatPingAsync(CurrentLobby.Id);
            await Task.Delay(1000 * HeartbeatInterval);
        }
    }

    #endregion
}
