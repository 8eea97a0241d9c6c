/*
 * Runs the online menu and game against Unity's authentication, Friends, Lobby and Relay services.
 * It switches sign-in profiles so that one process can act as the menu's player and as other
 * players. Await pumps frames with Host.Frame until a service task ends, so frame-driven work
 * keeps going while a test waits. SignIn changes profile and returns the signed-in ID.
 * RequestsFrom and HostLobby act as other profiles, and each signs back in as "player" before
 * returning. Waits before and between service calls keep the tests within the services' rate
 * limits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Gameplay;
using Managers;
using Unity.Netcode;
using Unity.Services.Authentication;
using Unity.Services.Friends;
using Unity.Services.Lobbies;
using Unity.Services.Lobbies.Models;
using Unity.Services.Relay;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static Support;

public class OnlineTests
{
    static void Await(Task task)
    {
        while (!task.IsCompleted) Host.Frame();
        // GetResult rethrows the task's own exception rather than an AggregateException, so a
        // failed call fails the test with its real error.
        task.GetAwaiter().GetResult();
    }

    static T Await<T>(Task<T> task)
    {
        // The cast picks the non-generic overload, which has already waited and rethrown any
        // failure, so Result below does not block.
        Await((Task)task);
        return task.Result;
    }

    static string SignIn(string profile, string name = null)
    {
        Await(Authentication.Authenticate(profile, 1));
        // The name is updated only when one is given, so SignIn("eve") switches to that profile
        // without renaming it.
        if (name != null) Await(AuthenticationService.Instance.UpdatePlayerNameAsync(name));
        return Authentication.PlayerId;
    }

    /// Each of these players, signed in under its own profile, asks the menu's player for friendship.
    static void RequestsFrom(params string[] profiles)
    {
        // The menu player's ID is read before the loop, because every SignIn below changes
        // Authentication.PlayerId.
        string me = Authentication.PlayerId;
        foreach (var profile in profiles)
        {
            SignIn(profile, profile);
            Await(FriendsService.Instance.AddFriendAsync(me));
        }
        // Signs back in as the menu's profile, so the test carries on as that player.
        SignIn("player");
    }

    /// Another player, signed in under its own profile, hosts a lobby with a relay join code.
    static Lobby HostLobby(string profile, string name, int size, GameType type = GameType.Regular, bool isPrivate = false)
    {
        string id = SignIn(profile, profile);
        // A relay allocation sized to the lobby supplies the join code, which is stored under
        // JoinKey for members only.
        var allocation = Await(RelayService.Instance.CreateAllocationAsync(size));
        // The game type is public and indexed as N1, so lobby queries can filter on it. The
        // quick-join test relies on this: asking for GameType.Color finds no Regular lobby.
        var options = new CreateLobbyOptions
        {
            IsPrivate = isPrivate,
            Player = new Unity.Services.Lobbies.Models.Player(id, new Dictionary<string, PlayerDataObject> { ["DisplayName"] = new(PlayerDataObject.VisibilityOptions.Member, profile) }),
            Data = new Dictionary<string, DataObject>
            {
                [Constants.JoinKey] = new(DataObject.VisibilityOptions.Member, Await(RelayService.Instance.GetJoinCodeAsync(allocation.AllocationId))),
                [Constants.GameTypeKey] = new(DataObject.VisibilityOptions.Public, ((int)type).ToString(), DataObject.IndexOptions.N1)
            }
        };
        var lobby = Await(Lobbies.Instance.CreateLobbyAsync(name, size, options));
        // The lobby is created while signed in as the host; the menu's player is restored only
        // afterwards.
        SignIn("player");
        return lobby;
    }

    /// From the start, once the services' rate limits of earlier tests have passed.
    static void StartMenu(float cooldown = 1.1f)
    {
        Game.Start();
        // Invariant formatting keeps a dot in the wait time whatever the culture; the default wait
        // is 1.1 s.
        Run(FormattableString.Invariant($"wait {cooldown}"));
    }

    /// <summary>
    /// The size is typed as text, so a test can pass "0" to make creation fail.
    /// </summary>
    static void CreateLobbyThroughTheMenu(string size = "4") =>
        Run("click Create lobby", "type Lobby name Ann room", "type Lobby size " + size, "click Create");

    [Fact]
    public void BlankNameIsRefusedAndAnotherIsStored()
    {
        Game.Start();
        string before = Text("Player name");
        // A blank name is refused with a dialog and leaves the shown name unchanged.
        Run("type Name input ");
        Assert.Equal("The name cannot be empty.", Text("Dialog panel/Message"));
        Assert.Equal(before, Text("Player name"));
        // After OK, a real name reaches both the authentication service and the label.
        Run("click OK", "type Name input Ann");
        Assert.Equal("Ann", AuthenticationService.Instance.PlayerName);
        Assert.Equal("Ann", Text("Player name"));
    }

    [Fact]
    public void FriendRequestsAreSentAcceptedAndDeclined()
    {
        Game.Start();
        RequestsFrom("bea", "cid", "eve");
        // Eve's ID is read without renaming her, while Dan is signed in with a name.
        string eve = SignIn("eve");
        string dan = SignIn("dan", "dan");
        SignIn("player");

        Run("click Friends");
        Assert.NotNull(Host.Find("Requests/bea"));
        // Accepting moves bea into Friends; declining drops cid from Requests.
        Run("click bea/Accept", "click cid/Decline");
        Assert.NotNull(Host.Find("Friends/bea"));
        Assert.Null(Host.Find("Requests/bea"));
        Assert.Null(Host.Find("Requests/cid"));

        // An unknown friend code fails to send.
        Run("type Friend code nobody", "click Add friend");
        Assert.Equal("Failed to send", Text("Dialog panel/Message"));
        Run("click OK", $"type Friend code {eve}", "click Add friend");
        Assert.Equal("Request sent", Text("Dialog panel/Message"));
        // Eve had already asked, so adding her makes her a friend at once. Dan had not, so he is
        // left with one incoming request.
        Assert.Contains(FriendsService.Instance.Friends, f => f.Member.Id == eve);
        Run("click OK", $"type Friend code {dan}", "click Add friend");
        Assert.Equal("Request sent", Text("Dialog panel/Message"));
        SignIn("dan");
        Assert.Single(FriendsService.Instance.IncomingFriendRequests);
    }

    [Fact]
    public void BlockedPlayersAreHiddenUntilUnblockedAndFriendsCanBeRemoved()
    {
        Game.Start();
        RequestsFrom("bea", "cid", "eve");
        Run("click Friends", "click bea/Accept", "click cid/Accept");

        // Blocking moves both a friend and a pending requester into Blocked. Eve's request stays
        // with the service but is hidden from the list.
        Run("click Friends/bea/Block", "click Requests/eve/Block");
        Assert.Null(Host.Find("Friends/bea"));
        Assert.Null(Host.Find("Requests/eve"));
        Assert.NotNull(Host.Find("Blocked/bea"));
        Assert.NotNull(Host.Find("Blocked/eve"));
        Assert.Contains(FriendsService.Instance.IncomingFriendRequests, r => r.Member.Profile.Name == "eve");
        Assert.DoesNotContain(RelationshipManager.GetFriends(), m => m.Profile.Name == "bea");

        // Unblocking eve takes her out of Blocked. After cid is removed, with bea still blocked,
        // the service lists no friends at all.
        Run("click eve/Unblock");
        Assert.Null(Host.Find("Blocked/eve"));
        Run("click Friends/cid/Remove");
        Assert.Null(Host.Find("Friends/cid"));
        Assert.Empty(FriendsService.Instance.Friends);
    }

    [Fact]
    public void FriendsListsRefreshOnTimeAndAreEmptyWhenSignedOut()
    {
        Game.Start();
        // The refresh rate is set to 0.5 s on the friends screen's component, reached by name
        // under the Canvas.
        Host.Find("Canvas").transform.Find("Friends screen").GetComponent<RelationshipManager>().friendsRefreshRate = 0.5f;
        Run("click Friends");
        RequestsFrom("bea");
        // A request sent after the screen opened only appears once a refresh has run, here within
        // 0.6 s.
        Assert.Null(Host.Find("Requests/bea"));
        Run("wait 0.6");
        Assert.NotNull(Host.Find("Requests/bea"));

        // After signing out, reopening the screen shows no requests.
        AuthenticationService.Instance.SignOut();
        Run("click Close friends", "click Friends");
        Assert.Equal(0, Host.Find("Requests").transform.childCount);
    }

    [Fact]
    public void InviteFromAFriendJoinsTheirLobby()
    {
        StartMenu(6);
        Run("type Name input Ann");
        // Ann's ID is read after renaming the menu's player; she and Bea then add each other,
        // which makes them friends.
        string ann = Authentication.PlayerId;
        SignIn("bea", "Bea");
        Await(FriendsService.Instance.AddFriendAsync(ann));
        string bea = Authentication.PlayerId;
        SignIn("player");
        Await(FriendsService.Instance.AddFriendAsync(bea));
        SignIn("bea");

        // Bea creates her lobby through LobbyManager while signed in, and the invite screen is
        // switched on directly to send the invite.
        var lobby = Await(LobbyManager.CreateLobbyWithAllocation(new LobbyData { Name = "Bea room", MaxPlayers = 4 }, new LocalPlayer(Authentication.PlayerId, 0, true, "Bea")));
        Host.Find("Canvas").transform.Find("Invite screen").gameObject.SetActive(true);
        Run("click Invite Ann");
        Assert.Equal("Bea invites you to a game. Join the lobby?", Text("Dialog panel/Message"));

        SignIn("player");
        // Back as the menu's player and after a 1.1 s wait, Yes joins Bea's lobby. The lobby
        // object returned to Bea is expected to list Ann.
        Run("wait 1.1", "click Yes");
        Assert.Equal("Bea room", Text("Lobby name text"));
        Assert.Contains(lobby.Players, p => p.Id == ann);
    }

    [Fact]
    public void CreatedLobbyHostsTheGameAndAFailureIsShown()
    {
        StartMenu(6);
        // A size of "0" fails and shows a dialog; the retry waits 1.1 s first.
        CreateLobbyThroughTheMenu("0");
        Assert.Equal("The lobby could not be created.", Text("Dialog panel/Message"));
        Run("click OK", "wait 1.1", "type Lobby size 4", "click Create");

        Assert.Equal("Ann room", Text("Lobby name text"));
        Assert.Null(Host.Find("Create screen"));
        var lobby = LobbyManager.CurrentLobby;
        Assert.Equal(4, lobby.MaxPlayers);
        // The created lobby stores game type 0 and a relay join code that can actually be joined.
        Assert.Equal("0", lobby.Data[Constants.GameTypeKey].Value);
        Assert.NotNull(Await(RelayService.Instance.JoinAllocationAsync(lobby.Data[Constants.JoinKey].Value)));
        // The menu's player is the network host, and the waiting room offers Next.
        Assert.True(NetworkManager.Singleton.IsHost);
        Assert.NotNull(Host.Find("Waiting room/Next"));
    }

    [Fact]
    public void BrowsingListsOpenLobbiesAndJoinsTheSelectedOneButNotAWrongCode()
    {
        StartMenu(6);
        // Of the four lobbies, only Open is expected in the list. Full has size 1 and already
        // holds its host, Locked is locked below, and Hidden is private.
        HostLobby("bea", "Open", 4);
        HostLobby("cid", "Full", 1);
        var locked = HostLobby("dan", "Locked", 4);
        HostLobby("eve", "Hidden", 4, isPrivate: true);
        SignIn("dan");
        Await(Lobbies.Instance.UpdateLobbyAsync(locked.Id, new UpdateLobbyOptions { IsLocked = true }));
        SignIn("player");

        Run("click Browse lobbies");
        var rows = Host.Find("Lobby list").transform;
        Assert.Equal(1, rows.childCount);
        // The row label gives the name, then players over size.
        Assert.Equal("Open (1/4)", Text("Lobby list/Open/Label"));

        Run("type Join code WRONG1", "click Join");
        // A wrong code shows an error status. After 1.1 s, choosing Open joins it as the second
        // player.
        Assert.Equal("Could not join the lobby", Text("Lobbies status"));
        Run("wait 1.1", "click Lobby list/Open");
        Assert.Equal("Open", Text("Lobby name text"));
        Assert.Equal(2, LobbyManager.CurrentLobby.Players.Count);
    }

    [Fact]
    public void QuickJoinWithoutLobbiesSaysSoAndOtherwiseJoins()
    {
        StartMenu(10.1f);
        HostLobby("bea", "Regular", 4);
        // A quick join asking for GameType.Color finds nothing while only a Regular lobby is open.
        Assert.Null(Await(LobbyManager.QuickJoinLobbyAsync(new LocalPlayer("", 0, false, "Ann"), GameType.Color)));
        // Quick joins are spaced 10.1 s apart, and the quick join icon is still shown after each
        // one.
        Run("wait 10.1", "click Quick join");
        Assert.Equal("Regular", Text("Lobby name text"));
        Assert.NotNull(Host.Find("Quick join icon"));

        SignIn("bea");
        // Once bea deletes the lobby the menu's player is in, leaving and quick joining again
        // finds nothing.
        Await(Lobbies.Instance.DeleteLobbyAsync(LobbyManager.CurrentLobby.Id));
        SignIn("player");
        Run("click Waiting room/Back", "wait 10.1", "click Quick join");
        Assert.Equal("No open lobby was found.", Text("Dialog panel/Message"));
        Assert.NotNull(Host.Find("Quick join icon"));

        // A lobby that has no relay code is left again at once.
        SignIn("bea");
        var bare = Await(Lobbies.Instance.CreateLobbyAsync("Bare", 4));
        SignIn("player");
        Run("click OK", "wait 10.1", "click Quick join");
        Assert.Equal("No open lobby was found.", Text("Dialog panel/Message"));
        // Bea stays the bare lobby's only player, and the menu's player holds no lobby.
        Assert.Single(bare.Players);
        Assert.Null(LobbyManager.CurrentLobby);
    }

    [Fact]
    public void LeavingDeletesAHostedLobbyAndRemovesAMember()
    {
        StartMenu(6);
        CreateLobbyThroughTheMenu();
        string hosted = LobbyManager.CurrentLobby.Id;
        Run("click Waiting room/Back");
        Assert.Null(Host.Find("Waiting room"));
        // Leaving a hosted lobby stops the network manager and deletes the lobby, so fetching it
        // by ID throws.
        Assert.False(NetworkManager.Singleton.IsListening);
        Assert.ThrowsAny<Exception>(() => Await(Lobbies.Instance.GetLobbyAsync(hosted)));

        var other = HostLobby("bea", "Bea room", 4);
        Run("wait 1.1", "click Browse lobbies", "click Lobby list/Bea room");
        // Joining bea's lobby as a member makes two players; leaving takes the member out again
        // and leaves bea alone.
        Assert.Equal(2, other.Players.Count);
        Run("click Waiting room/Back");
        Assert.Single(Await(Lobbies.Instance.GetLobbyAsync(other.Id)).Players);
    }

    [Fact]
    public void LostLobbyConnectionShowsADialogThatClosesTheWaitingRoom()
    {
        StartMenu(6);
        CreateLobbyThroughTheMenu();
        // The lobby is deleted outside the menu, and the menu is expected to notice within 2.5 s.
        // The waiting room stays open until the dialog's OK.
        Await(Lobbies.Instance.DeleteLobbyAsync(LobbyManager.CurrentLobby.Id));
        Run("wait 2.5");
        Assert.Equal("The connection to the lobby was lost.", Text("Dialog panel/Message"));
        Assert.NotNull(Host.Find("Waiting room"));
        Run("click OK");
        Assert.Null(Host.Find("Waiting room"));
    }

    [Fact]
    public void ReconnectingTriesAgainAfterAFailedAttempt()
    {
        StartMenu(6);
        CreateLobbyThroughTheMenu();
        bool found = false;
        Action onFound = () => found = true;
        LobbyManager.LobbyConnectionFound += onFound;
        // While signed out, the first reconnect attempt is expected to fail. Signing back in after
        // 2.5 s lets a later attempt within 2 s succeed and raise LobbyConnectionFound.
        AuthenticationService.Instance.SignOut();
        LobbyManager.PeriodicallyReconnectToLobby();
        Run("wait 2.5");
        SignIn("player");
        Run("wait 2");
        // The handler comes off the static event before the assert, so the event keeps no
        // reference to this test's closure.
        LobbyManager.LobbyConnectionFound -= onFound;
        Assert.True(found);
    }

    static void StartOnlineGame()
    {
        StartMenu(6);
        CreateLobbyThroughTheMenu();
        // Next starts the game from the waiting room, and the 0.5 s wait gives the gameplay scene
        // time to load.
        Run("click Next", "wait 0.5");
    }

    [Fact]
    public void NextStartsTheOnlineGameOnTheHost()
    {
        StartOnlineGame();
        // Only the host is in the game, so one player is expected, with client ID 0, and no local
        // setup screen.
        Assert.Equal(1, GameManager.expectedPlayerCount);
        Assert.Equal(1, SceneManager.sceneCount);
        Assert.Equal("GameplayScene", SceneManager.GetSceneAt(0).name);
        Assert.True(GameBoard.IsOnline);
        Assert.Equal(0ul, GameManager.Current.Players.Single().ID);
        Assert.Null(Host.Find("Setup"));
        Assert.Equal("100%", Host.Find("Loading").GetComponent<LoadingScreen>().progressText.text);
        Assert.Null(Host.Find("Loading screen"));
    }

    /// <summary>
    /// Reads a private NetworkVariable field of Board by name through reflection and returns its
    /// Value. A wrong name yields a null FieldInfo, and the call then throws.
    /// </summary>
    static T NetworkValue<T>(string field) => ((NetworkVariable<T>)typeof(Board).GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(GameBoard)).Value;

    [Fact]
    public void OnlineTurnGoesThroughTheRpcsAndSharesTheDraggedPositions()
    {
        StartOnlineGame();
        Run("click Draw tile");
        var first = GameBoard.currentTile;
        // RedrawTile hides the first tile and makes another one current.
        GameBoard.RedrawTile();
        Run("wait 0.1");
        Assert.False(first.gameObject.activeSelf);
        Assert.NotSame(first, GameBoard.currentTile);
        // The 0.1 s wait lets the dragged position reach the shared tileData variable.
        Run($"drag {GameBoard.currentTileObject.name} 3 3", "wait 0.1");
        Assert.Equal(new Vector3(3, 3), NetworkValue<TileNetworkData>("tileData").Position);
        Run("click Toss");
        Assert.True(Logged(GameManager.Current.CurrentPlayer.Name + " tossed the tile"));

        var tile = PlaceDrawnTile();
        Assert.True(tile.Placed);
        Run("click Draw meeple");
        var p = tile.transform.position;
        // The meeple's dragged position is shared the same way, through meepleData.
        Run(FormattableString.Invariant($"drag Meeple(Clone) {p.x + 0.3f} {p.y}"), "wait 0.1");
        Assert.Equal(GameBoard.currentMeeple.transform.position, NetworkValue<MeepleNetworkData>("meepleData").Position);
        Run("click Cancel");
        Assert.Equal(GameManager.State.DrawTile, GameManager.Current.CurrentState);

        PlaceDrawnTile();
        // Placing the meeple where it was drawn is expected to succeed and log the host's seed.
        Run("click Draw meeple", "click Place meeple");
        Assert.Contains(LogLines, line => line.StartsWith(GameManager.Current.Players[0].Name + " placed a seed on "));
        PlaceDrawnTile();
        Run("click Skip");
        // With a single player every turn comes back to the host, so after Cancel and after Skip
        // the state returns to DrawTile.
        Assert.Equal(GameManager.State.DrawTile, GameManager.Current.CurrentState);
    }

    [Fact]
    public void RateLimiterCoolsDownForItsPeriod()
    {
        // With these arguments, two calls pass at once and the limiter is then cooling down.
        var limiter = new ServiceRateLimiter(2, 0.5f);
        Assert.False(limiter.IsCoolingDown);
        Await(limiter.QueueUntilCooldown());
        Await(limiter.QueueUntilCooldown());
        Assert.True(limiter.IsCoolingDown);
        var clock = Stopwatch.StartNew();
        // The third call is held back for more than 0.4 s of real time, measured with a Stopwatch
        // while Await pumps frames.
        Await(limiter.QueueUntilCooldown());
        Assert.True(clock.Elapsed.TotalSeconds > 0.4);
        // By 0.6 s later the cooldown is over.
        Run("wait 0.6");
        Assert.False(limiter.IsCoolingDown);
    }
}
