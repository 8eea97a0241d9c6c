/*
 * Keeps the players and the turn state for the gameplay scene, with static fields that other code
 * reads through Current or sets before the scene loads. Awake prepares the deck and board and
 * hides every stage button. A local game starts through StartGameLocal; an online game starts from
 * the Start coroutine, which runs only on the server and waits for the expected clients. After
 * that, each MoveToNextState call advances State and shows that stage's buttons. On turn end the
 * board is scored, then the turn passes on, or the game ends once the deck is empty.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Gameplay;
using Tools;
using Unity.Netcode;
using UnityEngine;

namespace Managers
{
    /// <summary>
    /// Holds the players and runs the turn: draw tile, place tile, draw meeple, place meeple, turn end.
    /// </summary>
    public class GameManager : MonoBehaviour
    {
        /// <summary>
        /// The values are used as indices into stageButtons through an int cast, and
        /// MoveToNextState steps with CurrentState + 1, so the declaration order is also the turn
        /// order.
        /// </summary>
        public enum State
        {
            DrawTile,
            PlaceTile,
            DrawMeeple,
            PlaceMeeple,
            TurnEnd
        }

        /// <summary>
        /// Set in Awake, so it refers to whichever GameManager woke last.
        /// </summary>
        public static GameManager Current;
        public static SaveData CurrentSave;
        public static bool newGame;
        /// <summary>
        /// Start waits until this many clients are connected; with 0 or 1 the wait ends at the
        /// first check.
        /// </summary>
        public static int expectedPlayerCount;

        public Board board;
        /// <summary>
        /// AddPlayer picks a colour by player index, so only five players can be added; a sixth
        /// index throws ArgumentOutOfRangeException.
        /// </summary>
        public List<Color> DefaultColors = new List<Color> { Color.red, Color.blue, Color.green, Color.yellow, Color.black };
        public PlayerUI playerUIPrefab;
        public Transform playersPanel;
        public CreatePlayersUI createPlayersUI;
        /// <summary>
        /// The buttons of each stage, in the order of State; turn end has none.
        /// </summary>
        public List<GameObject> stageButtons = new List<GameObject>();

        public List<Player> Players { get; } = new List<Player>();
        /// <summary>
        /// CurrentPlayer indexes Players with this, so it throws while Players is still empty
        /// before a game starts.
        /// </summary>
        public int currentPlayerIndex;
        public Player CurrentPlayer => Players[currentPlayerIndex];
        public State CurrentState { get; private set; }

        public event Action OnGameStart;

        private void Awake()
        {
            Current = this;
            // The deck's counts and prefabs must be ready before the Board wakes and builds its deck.
            CardDeck.Initialize();
            board.Initialize();
            // -1 matches no stage index, so all stage buttons stay hidden until StartGame sets the
            // first state.
            ShowButtons(-1);
        }

        private IEnumerator Start()
        {
            NetworkManager network = NetworkManager.Singleton;
            // Clients and offline games leave here; only the server starts the online game.
            if (network == null || !network.IsServer) yield break;

            // Online, the host starts once every expected client is connected; clients answer a
            // frame after the scene has loaded at the earliest.
            yield return null;
            yield return new WaitUntil(() => network.ConnectedClientsIds.Count >= expectedPlayerCount);
            // The order of the connected ids decides seating, so the first id gets index 0 and
            // red.
            StartGameOnline(network.ConnectedClientsIds);
        }

        public Player GetPlayerByID(ulong id)
        {
            return Players.FirstOrDefault(player => player.ID == id);
        }

        /// <summary>
        /// names needs at least count entries. Players is appended to, not cleared, so calling this
        /// twice adds players twice.
        /// </summary>
        public void StartGameLocal(int count, List<string> names)
        {
            for (int i = 0; i < count; i++)
                AddPlayer(names[i], i);

            StartGame();
        }

        private void StartGameOnline(List<ulong> clientIds)
        {
            Destroy(createPlayersUI.gameObject);
            var lobbyPlayers = LobbyManager.CurrentLobby?.Players;
            for (int i = 0; i < clientIds.Count; i++)
            {
                // Lobby players and client ids are paired by position. A missing lobby or a
                // shorter list falls back to "Player 0", "Player 1" and so on.
                string name = lobbyPlayers != null && i < lobbyPlayers.Count ? lobbyPlayers[i].Data["DisplayName"].Value : "Player " + i;
                AddPlayer(name, i).ID = clientIds[i];
            }

            // Set before StartGame so the board already knows it is online when the first state is
            // shown.
            board.IsOnline = true;
            StartGame();
        }

        private Player AddPlayer(string name, int index)
        {
            var playerUI = Instantiate(playerUIPrefab.gameObject, playersPanel).GetComponent<PlayerUI>();
            var player = new Player(name, DefaultColors[index], playerUI);
            Players.Add(player);
            return player;
        }

        private void StartGame()
        {
            currentPlayerIndex = 0;
            SetState(State.DrawTile);
            OnGameStart?.Invoke();
        }

        /// <summary>
        /// Worked trace: from DrawTile (0) the next state is PlaceTile (1). From PlaceTile with a
        /// placed tile and meeples left it is DrawMeeple (2); with the tile tossed or no meeples
        /// left it jumps to TurnEnd. From PlaceMeeple (3), + 1 gives TurnEnd (4), which calls
        /// EndTurn.
        /// </summary>
        public void MoveToNextState()
        {
            // A tossed tile or a player without meeples passes the meeple stage.
            if (CurrentState == State.PlaceTile && (board.currentTileObject == null || !CurrentPlayer.HasMeeples))
                SetState(State.TurnEnd);
            else
                SetState(CurrentState + 1);

            if (CurrentState == State.TurnEnd) EndTurn();
        }

        private void EndTurn()
        {
            // The tile still selected is released before scoring so that Score works on the
            // settled board.
            if (board.currentTileObject != null) board.Deselect();
            board.Score();

            // Checked after the turn's scoring, so the last tile is scored as a normal turn before
            // ScoreEndGame. The state stays TurnEnd with no buttons shown.
            if (board.Deck.IsEmpty)
            {
                EndGame();
                return;
            }

            // Wraps around; for example, with 3 players, index 2 goes back to 0.
            currentPlayerIndex = (currentPlayerIndex + 1) % Players.Count;
            SetState(State.DrawTile);
        }

        private void EndGame()
        {
            board.ScoreEndGame();
            ShowButtons(-1);
            Carcassonne.Debug.LogInGame("Game over! Final scores:", false);
            // OrderByDescending is stable, so players with equal scores keep their seating order.
            foreach (Player player in Players.OrderByDescending(player => player.Score))
                Carcassonne.Debug.LogInGame($"{player.Name}: {player.Score}", false);
        }

        private void SetState(State state)
        {
            CurrentState = state;
            ShowButtons((int)state);
            // The turn message is logged only when a new turn begins, not at the other stages.
            if (state == State.DrawTile) Carcassonne.Debug.LogInGame($"{CurrentPlayer.Name}'s turn");
        }

        private void ShowButtons(int stage)
        {
            for (int i = 0; i < stageButtons.Count; i++)
                stageButtons[i].SetActive(i == stage);
        }
    }
}
