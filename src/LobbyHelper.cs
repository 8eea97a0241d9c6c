/*
 * Runs the multiplayer lobby flow for a scene. It signs the player in, creates or joins lobbies
 * through LobbyManager, switches the lobby UI panels and starts Netcode as host or client. UI and
 * LobbyManager static events are wired in Start and removed in OnDestroy, while network and
 * scene-event handlers are attached only once the object spawns. Starting a game records the
 * player count and loads the gameplay scene additively; each Load scene event then shows loading
 * progress, waits for GameManager's game-start event and unloads the first loaded scene. One
 * localPlayer, created in Awake, is shared by every join, create and leave path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Managers;
using Unity.Netcode;
using Unity.Services.Lobbies.Models;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.SceneManagement;

public class LobbyHelper : NetworkBehaviour
{
    /// <summary>
    /// Set in Awake to the most recently awakened instance, so other code can reach the helper
    /// without a reference.
    /// </summary>
    public static LobbyHelper Instance;

    public OnlineOptionsUI optionsUI;
    public WaitingRoomUI roomScreen;
    public GlobalLobbiesUI globalScreen;
    public NewLobbyUI createScreen;
    public InviteUI inviteScreen;
    public Transform quickJoinIconTransform;

    /// <summary>
    /// Created once in Awake and passed to every LobbyManager call; joins, creation and leaving
    /// change its fields instead of replacing it.
    /// </summary>
    private LocalPlayer localPlayer;

    Action<LobbyData> createLobby;
    
    /// <summary>
    /// Set by OnGameStart and read by the loading coroutine's WaitUntil; it is cleared again after
    /// each wait so the next load waits afresh.
    /// </summary>
    bool gameStarted;

    void Awake()
    {
        Instance = this;
        // Built here rather than at the field so that Start, Login and the join handlers can rely
        // on it being non-null.
        localPlayer = new ("", 0, false, "LocalPlayer", PlayerStatus.None);
    }

    void Start()
    {
        // Clears LobbyManager's static state before any handler below can reach it, so nothing
        // from an earlier scene instance carries over.
        LobbyManager.ResetStatics();
        
        LobbyUI.LobbySelected += SelectLobby;
        NewLobbyUI.LobbyCreated += CreateLobby;
        InviteUI.JoinLobby += JoinLobby;
        GlobalLobbiesUI.JoinLobby += JoinLobby;
        roomScreen.NextClicked += OnStart;
        roomScreen.BackClicked += LeaveOrDeleteLobby;
        LobbyManager.LobbyConnectionLost += OnConnectionLost;
        // Ties this network object's lifetime to the scene, so it is destroyed when the scene
        // unloads.
        NetworkObject.DestroyWithScene = true;
    }

    /// <summary>
    /// Unsubscribes from every static event subscribed in Start, because static events would
    /// otherwise keep calling into a destroyed component.
    /// </summary>
    public override void OnDestroy()
    {
        base.OnDestroy();
        
        LobbyUI.LobbySelected -= SelectLobby;
        NewLobbyUI.LobbyCreated -= CreateLobby;
        InviteUI.JoinLobby -= JoinLobby;
        GlobalLobbiesUI.JoinLobby -= JoinLobby;
        roomScreen.NextClicked -= OnStart;
        roomScreen.BackClicked -= LeaveOrDeleteLobby;
        LobbyManager.LobbyConnectionLost -= OnConnectionLost;
        
        if(NetworkManager.Singleton != null)
        {
            NetworkManager.Singleton.OnClientConnectedCallback -= OnClientConnectedCallback;
            NetworkManager.Singleton.OnClientDisconnectCallback -= OnClientDisconnectCallback;
        }
        
        // The scene manager is checked separately, since the handler is only added in
        // OnNetworkSpawn and may never have been attached.
        if(NetworkManager != null)
            if(NetworkManager.SceneManager != null)
                NetworkManager.SceneManager.OnSceneEvent -= SceneManager_OnSceneEvent;
    }

    public override void OnNetworkSpawn()
    {
        // Only the server tracks client connections; disconnects and scene events are watched on
        // every peer.
        if (IsServer)
        {
            NetworkManager.Singleton.OnClientConnectedCallback += OnClientConnectedCallback;
        }

        NetworkManager.SceneManager.OnSceneEvent += SceneManager_OnSceneEvent;
        
        NetworkManager.Singleton.OnClientDisconnectCallback += OnClientDisconnectCallback;
    }

    /// <summary>
    /// Signs in under a fixed service profile, then fills localPlayer with the authenticated ID and
    /// name.
    /// </summary>
    public async Task Login()
    {
        string serviceProfileName = "player";

        try
        {
            // Authentication failures are logged and passed on to the caller, so AuthenticatePlayer
            // runs only for a signed-in player.
            await Authentication.Authenticate(serviceProfileName, 5);    
        
        }catch(Exception e){ Debug.Log(e); throw; }
        
        
        Debug.Log ("Service Profile Name" +" "+ serviceProfileName);
        Debug.Log ("Player ID" +" "+ Authentication.PlayerId);
        
        AuthenticatePlayer();
    }

    /// <summary>
    /// Polls every 100 ms until localPlayer is set, then returns that shared instance.
    /// </summary>
    public async Task<LocalPlayer> AwaitLocalUserInitialization()
    {
        while (localPlayer == null)
            await Task.Delay(100);

        return localPlayer;
    }

    public async void SetLocalUserName(string playerName)
    {
        // Blank or whitespace-only names are refused with a localized dialog, and no service call
        // is made.
        if (String.IsNullOrWhiteSpace(playerName))
        {
            ConfirmationDialog.InitializeOK_Static(LocalizationSettings.StringDatabase.GetLocalizedString("StringTable", "name_empty"), null);
            Debug.Log("Empty Name not allowed.");
            return;
        }

        // The name returned by the service is stored, not the one typed, so the displayed name
        // matches what the service saved.
        playerName = await Unity.Services.Authentication.AuthenticationService.Instance.UpdatePlayerNameAsync(playerName);
        localPlayer.DisplayName.Value = playerName;
    }

    void AuthenticatePlayer()
    {
        var playerId = Unity.Services.Authentication.AuthenticationService.Instance.PlayerId;
        var playerName = Unity.Services.Authentication.AuthenticationService.Instance.PlayerName;

        if (string.IsNullOrEmpty(playerName))
        {
            // Without a saved name, the ID's hash gives a number. For example, a hash of
            // -123456789 is made positive as 123456789, then divided to 1234, giving "Player
            // 1234".
            var nameNumber = playerId.GetHashCode();
            nameNumber *= Math.Sign(nameNumber);
            nameNumber /= 100000;
            playerName = $"Player {nameNumber}";
        }

        localPlayer.ID.Value = playerId;
        localPlayer.DisplayName.Value = playerName;
    }

    async void SelectLobby(Lobby lobby)
    { 
        try
        {
            // The empty string stands in for the join code, so the lobby is joined by its ID.
            var task = LobbyManager.JoinLobbyWithAllocation(lobby.Id, "", localPlayer);
            // Load.Show_Static gets the task itself, so the loading indicator can follow it to
            // completion.
            Load.Show_Static(task);
            
            lobby = await task; 
            
            // Joiners are marked as non-host before the UI and client start, overriding any
            // earlier hosting state.
            localPlayer.IsHost.ForceSet(false);
            
            Debug.Log("Joined Lobby " + lobby.Name);

            UpdateUI(lobby);
            
            // The Netcode client starts only after the lobby join has succeeded; if any earlier
            // step throws, the catch only logs.
            NetworkManager.Singleton.StartClient();
        }
        catch (Exception e)
        {
            Debug.LogError($"Error joining lobby : {e} ");
        }
    }

    public async void QuickJoin()
    {
        try
        {
            var task = LobbyManager.QuickJoinLobbyAsync(localPlayer, GameType.Regular);
            
            quickJoinIconTransform.gameObject.SetActive(false);
            Load.Show_Static(task, quickJoinIconTransform.position);
            var lobby = await task;
            
            localPlayer.IsHost.ForceSet(false);
            
            Debug.Log("Joined Lobby " + lobby.Name);

            UpdateUI(lobby);
            
            NetworkManager.Singleton.StartClient();
        }
        catch (Exception e)
        {
            ConfirmationDialog.InitializeOK_Static(LocalizationSettings.StringDatabase.GetLocalizedString("StringTable", "no_lobbies"), null);
            Debug.LogError($"Error quick joining lobby : {e} ");
        }
        
        quickJoinIconTransform.gameObject.SetActive(true);
    }

    public async void JoinLobby(string lobbyCode)
    {
        try
        {
            // Unlike SelectLobby, the ID is left empty and the lobby is found by its code.
            var task = LobbyManager.JoinLobbyWithAllocation("", lobbyCode, localPlayer);
            Load.Show_Static(task);
            var lobby = await task;
            
            localPlayer.IsHost.ForceSet(false);
            
            Debug.Log("Joined Lobby " + lobby.Name);

            UpdateUI(lobby);
            
            NetworkManager.Singleton.StartClient();
        }
        catch (Exception e)
        {
            // The global lobbies screen is told the join failed so it can react, and the error is
            // logged.
            globalScreen.JoinFailed();
            Debug.LogError($"Error joining lobby : {e} ");
        }
    }

    async void CreateLobby(LobbyData data)
    {
        try
        {
            var task = LobbyManager.CreateLobbyWithAllocation(data, localPlayer);
            Load.Show_Static(task);
            var lobby = await task;
            
            Debug.Log("Created Lobby " + lobby.Id);
            
            UpdateUI(lobby);
            
            // The host starts before IsHost is set, so anything reacting to IsHost sees a running
            // host.
            NetworkManager.Singleton.StartHost();
            localPlayer.IsHost.Value = true;
        }
        catch (Exception e)
        {
            Debug.LogError(e);
            ConfirmationDialog.InitializeOK_Static(LocalizationSettings.StringDatabase.GetLocalizedString("StringTable", "lobby_failed_creation"), null);
        }
    }

    void LeaveOrDeleteLobby()
    {
        // Resets localPlayer before the lobby call so the shared instance is clean for the next
        // join or create.
        localPlayer.ResetState();

        LobbyManager.LeaveOrDeleteLobbyAsync();

        Debug.Log("Left Lobby");
    }

    async void OnStart()
    {
        try
        {
            // The current player count is written back to the lobby before the game loads.
            await LobbyManager.UpdateLobbyDataAsync(LobbyManager.CurrentLobby.Id, LobbyManager.CurrentLobby.Name, LobbyManager.CurrentLobby.Players.Count);
            // GameManager gets the same count, so the gameplay side knows how many players to
            // expect.
            GameManager.expectedPlayerCount = LobbyManager.CurrentLobby.Players.Count;
            Debug.Log("Players registered: " + GameManager.expectedPlayerCount);

            // The Netcode scene manager loads the gameplay scene additively, and each load raises
            // a Load scene event handled below.
            NetworkManager.Singleton.SceneManager.LoadScene("GameplayScene", LoadSceneMode.Additive);
        }
        catch (Exception e)
        {
            Debug.LogError(e);
        }
    }
    
    /// <summary>
    /// Creates a progress reporter, shows the loading screen bound to it, and hands the actual
    /// reporting to a coroutine.
    /// </summary>
    async Task LoadingGameplaySceneAsync(AsyncOperation asyncOperation)
    {
        var progress = new Progress<int>();
        
        LoadingScreen.Show_Static(progress);
        
        StartCoroutine(LoadingGameplayScene(progress, asyncOperation));
    }

    IEnumerator LoadingGameplayScene(IProgress<int> progress, AsyncOperation op)
    {
        var progressRecord = 0;
        Debug.Log("Starting level load reporting");
        while (!op.isDone)
        {
            // AsyncOperation progress runs from 0 to 1, so loading fills the first 30 points of
            // the bar; 0.9 reports 27.
            progressRecord = (int)(op.progress * 30);
            progress?.Report(progressRecord);
            yield return null;
        }
        Debug.Log("End level load reporting. Progress value: " + progressRecord);
        
        // The subscription is made only after the load finishes, since GameManager.Current is read
        // at that point.
        GameManager.Current.OnGameStart += OnGameStart;
        
        Debug.Log("Waiting for the game to start (Ping-Pong)");

        yield return new WaitUntil(() => gameStarted);
        
        Debug.Log("Game started, unloading the scene");
        
        // Index 0 is the earliest loaded scene; with the gameplay scene added on top, it is the
        // scene that was open before it.
        SceneManager.UnloadSceneAsync(SceneManager.GetSceneAt(0));
        
        GameManager.Current.OnGameStart -= OnGameStart;
        
        // Unsubscribing and resetting the flag lets a later load wait for a new game-start event.
        gameStarted = false;

        // The bar jumps from at most 30 to 100 once the game has started and the old scene is
        // being unloaded.
        progressRecord = 100;
        progress?.Report(progressRecord);
    }
    
    void OnGameStart() => gameStarted = true;

    
    /// <summary>
    /// Only Load events start the loading screen; every other scene event type is ignored.
    /// </summary>
    void SceneManager_OnSceneEvent(SceneEvent sceneEvent)
    {
        switch (sceneEvent.SceneEventType)
        {
            case SceneEventType.Load:
                {
                    LoadingGameplaySceneAsync(sceneEvent.AsyncOperation);
                    break;
                }
        }
    }

    [ClientRpc]
    void OnStart_ClientRpc()
    {
        // The server returns early, so only non-server clients replace their open scenes with a
        // single-mode load.
        if (IsServer) return;
        
        SceneManager.LoadScene("GameplayScene", LoadSceneMode.Single);
    }

    void OnClientConnectedCallback(ulong playerId)
    {

    }

    void OnClientDisconnectCallback(ulong playerId)
    {

    }

    void OnConnectionLost()
    {
        // The room screen is hidden only after the player dismisses the lost-connection dialog.
        ConfirmationDialog.InitializeOK_Static(LocalizationSettings.StringDatabase.GetLocalizedString("StringTable", "connection_not_found"), () =>
        {
            roomScreen.gameObject.SetActive(false);
        });
    }

    /// <summary>
    /// Fills the waiting room with the lobby's data before hiding the create, global and invite
    /// panels and showing the room.
    /// </summary>
    void UpdateUI(Lobby lobby)
    {
        roomScreen.Initialize(lobby);
        createScreen.gameObject.SetActive(false);
        globalScreen.gameObject.SetActive(false);
        inviteScreen.gameObject.SetActive(false);
        roomScreen.gameObject.SetActive(true);
    }
}
