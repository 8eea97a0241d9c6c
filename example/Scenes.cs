// The host's part of the two scenes: it creates their objects, adds the game's components and wires
// their fields and button listeners, as the engine does when it loads a scene file.
using System;
using System.Collections.Generic;
using System.Linq;
using Carcassonne;
using Gameplay;
using Managers;
using TMPro;
using UI_Scripts;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class Scenes
{
    /// <summary>
    /// Maps each scene name to the builder that runs when that name is loaded. Game.Start calls
    /// this before loading "MenuScene", so the names here must match the strings later passed to
    /// LoadScene.
    /// </summary>
    public static void Register()
    {
        SceneManager.Register("MenuScene", BuildMenu);
        SceneManager.Register("GameplayScene", BuildGameplay);
    }

    /// <summary>
    /// Parents before setting the active flag. Passing false to SetParent keeps the new object's
    /// local position, so children sit at the parent's origin.
    /// </summary>
    static GameObject Obj(string name, Transform parent = null, bool active = true)
    {
        var go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent, false);
        go.SetActive(active);
        return go;
    }

    /// <summary>
    /// Creates a named object with one component and returns that component; callers reach the
    /// object through .gameObject or .transform.
    /// </summary>
    static T Add<T>(string name, Transform parent = null, bool active = true) where T : Component => Obj(name, parent, active).AddComponent<T>();

    /// <summary>
    /// The default text is empty, and Game.Screen skips empty texts, so labels filled in later only
    /// show up once they have content.
    /// </summary>
    static TextMeshProUGUI Text(string name, Transform parent, string text = "")
    {
        var t = Add<TextMeshProUGUI>(name, parent);
        t.text = text;
        return t;
    }

    /// <summary>
    /// The listener is the button's only behaviour; the name becomes the path segment that
    /// Game.Screen prints with &lt;button&gt;.
    /// </summary>
    static Button Button(string name, Transform parent, Action onClick)
    {
        var b = Add<Button>(name, parent);
        b.onClick.AddListener(onClick);
        return b;
    }

    /// <summary>
    /// The end-edit listener is optional, because most fields are only read later by the component
    /// that holds them.
    /// </summary>
    static TMP_InputField InputField(string name, Transform parent, Action<string> onEndEdit = null)
    {
        var field = Add<TMP_InputField>(name, parent);
        if (onEndEdit != null) field.onEndEdit.AddListener(onEndEdit);
        return field;
    }

    /// <summary>
    /// Resources.Load returns null for a missing path, which makes the cast yield null and
    /// GetComponent throw. A loaded asset that is not a GameObject makes the cast throw instead.
    /// </summary>
    static T Prefab<T>(string path) => ((GameObject)Resources.Load(path)).GetComponent<T>();

    /// Sets a serialised private field, as the scene file would.
    static void Set(object target, string field, object value) =>
        target.GetType().GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(target, value);

    /// <summary>
    /// The "MainCamera" tag is what Camera.main looks up, and ObjectDrag converts mouse positions
    /// through Camera.main. At z = -10 the camera sits in front of the z = 0 plane where dragged
    /// objects are kept.
    /// </summary>
    static void Camera()
    {
        var cam = Add<Camera>("Main Camera");
        cam.tag = "MainCamera";
        cam.transform.position = new Vector3(0, 0, -10);
    }

    /// <summary>
    /// "Menu theme" is always added as the looped clip. Each name passed in becomes both an sfx key
    /// and that clip's name, so code that plays a sound must use exactly these strings.
    /// </summary>
    static void Audio(params string[] sounds)
    {
        var audio = Add<AudioManager>("AudioManager");
        audio.musicSource = Add<AudioSource>("Music", audio.transform);
        audio.sfxSource = Add<AudioSource>("Sound effects", audio.transform);
        audio.loopedAudio["Menu theme"] = new AudioClip { name = "Menu theme" };
        foreach (var s in sounds) audio.sfx[s] = new AudioClip { name = s };
    }

    /// <summary>
    /// The screen starts hidden. Its close button's lambda captures the screen object, and other
    /// buttons open it again with SetActive(true).
    /// </summary>
    static GameObject Screen(string name, Transform canvas, string closeButton)
    {
        var screen = Obj(name, canvas, false);
        Button(closeButton, screen.transform, () => screen.SetActive(false));
        return screen;
    }

    static void BuildMenu()
    {
        Camera();
        Audio();
        var canvas = Add<Canvas>("Canvas").transform;

        var lobbyHelperObject = Obj("LobbyHelper");
        lobbyHelperObject.AddComponent<NetworkObject>();
        var lobbyHelper = lobbyHelperObject.AddComponent<LobbyHelper>();

        var menu = Add<MenuManager>("Menu");
        menu.canvas = canvas.GetComponent<Canvas>();
        menu.localeSelector = menu.gameObject.AddComponent<LocaleSelector>();
        menu.rulesPrefab = (GameObject)Resources.Load("Prefabs/Rules");
        menu.networkManagerPrefab = Prefab<NetworkManager>("Prefabs/NetworkManager");
        menu.logoScreen = Obj("Logo screen", canvas);
        menu.gameLogo = Add<Image>("Logo", menu.logoScreen.transform);

        var options = menu.optionsScreen = Obj("Options screen", canvas, false);
        Button("Rules", options.transform, menu.RulesButton_OnCLick);
        Button("Back", options.transform, menu.BackButton_OnClick);
        var saving = Add<SavingManager>("SavingManager");
        var slots = new List<SaveUI>();
        // Three save slots, each a button with an empty listener; SaveUI takes that same button
        // through GetComponent, along with a label child.
        for (int i = 0; i < 3; i++)
        {
            var slot = Button("Slot " + i, options.transform, () => { }).gameObject.AddComponent<SaveUI>();
            slot.button = slot.GetComponent<Button>();
            slot.label = Text("Slot label", slot.transform);
            slots.Add(slot);
        }
        // saveUIs is non-public, so it is set by reflection. If the name does not match a field,
        // GetField returns null and SetValue throws.
        Set(saving, "saveUIs", slots);

        var online = menu.onlineOptionsPanel = Obj("Online panel", options.transform, false);
        var optionsUI = lobbyHelper.optionsUI = online.AddComponent<OnlineOptionsUI>();
        optionsUI.playerNameText = Text("Player name", online.transform);
        // LobbyHelper.Instance is looked up when editing ends, not while building, so it uses
        // whatever instance is current at that moment.
        InputField("Name input", online.transform, name => LobbyHelper.Instance.SetLocalUserName(name));

        var create = Screen("Create screen", canvas, "Close create");
        var newLobby = lobbyHelper.createScreen = create.AddComponent<NewLobbyUI>();
        newLobby.nameInput = InputField("Lobby name", create.transform);
        newLobby.sizeInput = InputField("Lobby size", create.transform);
        newLobby.privateToggle = Add<Toggle>("Private", create.transform);
        newLobby.colorToggle = Add<Toggle>("Color game", create.transform);
        Button("Create", create.transform, newLobby.Create);

        var browse = Screen("Lobbies screen", canvas, "Close lobbies");
        var lobbies = lobbyHelper.globalScreen = browse.AddComponent<GlobalLobbiesUI>();
        lobbies.lobbyList = Obj("Lobby list", browse.transform).transform;
        lobbies.lobbyUIPrefab = Prefab<LobbyUI>("Prefabs/Lobby");
        lobbies.codeInput = InputField("Join code", browse.transform);
        lobbies.statusText = Text("Lobbies status", browse.transform);
        Button("Join", browse.transform, lobbies.JoinByCode);
        Button("Refresh", browse.transform, lobbies.Refresh);

        var inviteScreen = Screen("Invite screen", canvas, "Close invite");
        var invite = lobbyHelper.inviteScreen = inviteScreen.AddComponent<InviteUI>();
        invite.friendsList = Obj("Friend list", inviteScreen.transform).transform;
        invite.inviteButtonPrefab = Prefab<Button>("Prefabs/InviteButton");
        invite.codeInput = InputField("Invite code", inviteScreen.transform);
        Button("Join invite", inviteScreen.transform, invite.Join);

        // Unlike the Screen helper, this adds no close button; the waiting room is left through
        // its Back button.
        var room = lobbyHelper.roomScreen = Add<WaitingRoomUI>("Waiting room", canvas, false);
        room.lobbyNameText = Text("Lobby name text", room.transform);
        room.lobbyCodeText = Text("Lobby code", room.transform);
        room.playersText = Text("Lobby players", room.transform);
        // Stored as a GameObject so that WaitingRoomUI can show or hide the Next button as a
        // whole.
        room.nextButton = Button("Next", room.transform, room.Next).gameObject;
        Button("Back", room.transform, room.Back);
        // InviteUI rebuilds its friend list in OnEnable, so each opening lists the current
        // friends.
        Button("Invite", room.transform, () => inviteScreen.SetActive(true));

        var friendsScreen = Screen("Friends screen", canvas, "Close friends");
        var friends = friendsScreen.AddComponent<RelationshipManager>();
        friends.friendsView = Obj("Friends", friendsScreen.transform).transform;
        friends.requestsView = Obj("Requests", friendsScreen.transform).transform;
        friends.blockedView = Obj("Blocked", friendsScreen.transform).transform;
        friends.friendEntryUIPrefab = Prefab<FriendEntryUI>("Prefabs/FriendEntry");
        friends.friendRequestUIPrefab = Prefab<FriendRequestUI>("Prefabs/FriendRequest");
        friends.blockedPlayerUIPrefab = Prefab<BlockedPlayerUI>("Prefabs/BlockedPlayer");
        friends.friendCodeInput = InputField("Friend code", friendsScreen.transform);
        Button("Add friend", friendsScreen.transform, friends.AddFriend_OnClick);

        Button("Create lobby", online.transform, () => create.SetActive(true));
        // GlobalLobbiesUI refreshes in OnEnable, so opening this screen queries the lobbies again.
        Button("Browse lobbies", online.transform, () => browse.SetActive(true));
        Button("Friends", online.transform, () => friendsScreen.SetActive(true));
        Button("Quick join", online.transform, lobbyHelper.QuickJoin);
        lobbyHelper.quickJoinIconTransform = Obj("Quick join icon", online.transform).transform;

        var dialog = Add<ConfirmationDialog>("Dialog", canvas);
        dialog.dialog = Obj("Dialog panel", dialog.transform);
        dialog.messageText = Text("Message", dialog.dialog.transform);
        dialog.confirmButton = Button("Yes", dialog.dialog.transform, dialog.Confirm).gameObject;
        dialog.cancelButton = Button("No", dialog.dialog.transform, dialog.Cancel).gameObject;
        // OK and Yes share Confirm; ConfirmationDialog.Open decides which of the three buttons is
        // visible.
        dialog.okButton = Button("OK", dialog.dialog.transform, dialog.Confirm).gameObject;

        var loading = Add<LoadingScreen>("Loading");
        loading.screen = Obj("Loading screen", loading.transform);
        loading.progressText = Text("Progress", loading.screen.transform);
        var load = Add<Load>("Load");
        load.spinner = Obj("Spinner", load.transform);
    }

    static void BuildGameplay()
    {
        Camera();
        Audio("IsPlaced", "Failed", "Score added");
        var canvas = Add<Canvas>("Canvas").transform;

        // Qualified because both UnityEngine and Carcassonne are imported and both contain a Debug
        // type.
        var log = Add<Carcassonne.Debug>("Log", canvas);
        log.logContent = Obj("Log content", log.transform).transform;
        log.logObjectPrefab = (GameObject)Resources.Load("Prefabs/LogEntry");
        log.simpleText = Text("Simple text", log.transform);

        var game = Add<GameManager>("GameManager");
        var boardObject = Obj("Board");
        boardObject.AddComponent<NetworkObject>();
        // GameManager.Awake calls board.Initialize, so this field must be wired before the manager
        // wakes.
        var board = game.board = boardObject.AddComponent<Board>();
        board.baseTilePrefab = (GameObject)Resources.Load("Prefabs/BaseTile");
        board.highlightedPositionPrefab = (GameObject)Resources.Load("Prefabs/Highlight");
        board.meeplePrefab = (GameObject)Resources.Load("Prefabs/Meeple");
        board.vertexTypeIndicator = Add<VertexTypeIndicator>("Vertex type", canvas);
        board.vertexTypeIndicator.vertexText = Text("Vertex type text", board.vertexTypeIndicator.transform);

        game.playerUIPrefab = Prefab<PlayerUI>("Prefabs/PlayerUI");
        game.playersPanel = Obj("Players", canvas).transform;
        var draw = Obj("Draw stage", canvas);
        Button("Draw tile", draw.transform, board.PullTile);
        var place = Obj("Tile stage", canvas);
        Button("Rotate", place.transform, board.RotateTile);
        Button("Place tile", place.transform, () => board.PlaceTile());
        Button("Toss", place.transform, board.TossTile);
        var meeple = Obj("Meeple stage", canvas);
        Button("Draw meeple", meeple.transform, board.PullMeeple);
        Button("Skip", meeple.transform, board.SkipMeeple);
        var placeMeeple = Obj("Meeple place stage", canvas);
        Button("Place meeple", placeMeeple.transform, () => board.PlaceMeeple());
        Button("Cancel", placeMeeple.transform, board.CancelMeeple);
        // The list order must follow State: ShowButtons activates only the entry whose index
        // equals the stage. For example, DrawMeeple (2) shows only "Meeple stage", while TurnEnd
        // (4) and -1 hide all four.
        game.stageButtons = new List<GameObject> { draw, place, meeple, placeMeeple };
        // These debug buttons sit directly on the canvas, outside stageButtons, so they stay
        // visible at every stage.
        Button("Print graphs", canvas, board.PrintGraphs);
        Button("Show graphs", canvas, board.ShowGraphs);
        Button("Hide graphs", canvas, board.HideGraphs);

        // StartGameOnline destroys this setup object, so it is used only for local games.
        var setup = game.createPlayersUI = Add<CreatePlayersUI>("Setup", canvas);
        setup.playersCountText = Text("Player count", setup.transform);
        setup.lessButton = Button("Less", setup.transform, setup.DecreasePlayerCount);
        setup.moreButton = Button("More", setup.transform, setup.IncreasePlayerCount);
        // Five slots, one for each of GameManager's five default colours; ToList creates them now
        // rather than on first enumeration.
        setup.playerNames = Enumerable.Range(1, 5).Select(i =>
        {
            var slot = Add<WaitingPlayerUI>("Player slot " + i, setup.transform);
            slot.colorIcon = Add<Image>("Color " + i, slot.transform);
            slot.nameInput = InputField("Name " + i, slot.transform);
            return slot;
        }).ToList();
        Button("Start", setup.transform, setup.StartGame);
    }
}
