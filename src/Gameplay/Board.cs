/*
 * Holds the tile grid and runs each turn's tile and meeple actions. Offline, each action changes
 * the board here and then advances the GameManager state. Online, each action becomes a ServerRpc
 * that sends out a ClientRpc, so every peer applies the same change, and the server usually
 * advances the state. While the current tile and meeple are unplaced, their drag positions travel
 * through two owner-written NetworkVariables: each frame the owner writes them and the other peers
 * copy them. Awake shuffles a new deck and places tile 19 at the origin, which seeds Graphs and
 * nextPositions. Deselect grows nextPositions after each placement, and each draw filters it to
 * highlight the spots where the tile fits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Managers;
using Sirenix.Utilities;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Serialization;
using Debug = Carcassonne.Debug;

namespace Gameplay
{
    public partial class Board : NetworkBehaviour
    {

        /// <summary>
        /// Units per second for Move, scaled by Time.deltaTime; for example, a full axis at 60 fps
        /// moves 15/60 = 0.25 units per frame.
        /// </summary>
        private static float speed = 15f;

        #region Settings

        /// <summary>
        /// Chooses the path for every action: false applies it locally, true routes it through the
        /// RPC pairs. It also gates the per-frame position sync in Update.
        /// </summary>
        public bool IsOnline = false;

        [Range(0, 23)]
        public int tileNum;
        [FormerlySerializedAs("vertexIndicator")]
        public VertexTypeIndicator vertexTypeIndicator;
        public GameObject baseTilePrefab;
        [FormerlySerializedAs("highlightedTilePrefab")]
        public GameObject highlightedPositionPrefab;
        public GameObject meeplePrefab;

        /// <summary>
        /// The tile handled in the current turn. GetTile and SpawnTile set it, and a toss sets the
        /// object back to null.
        /// </summary>
        public GameObject currentTileObject;
        public Tile currentTile;
        private GameObject currentMeepleObject;
        public Meeple currentMeeple;

        #endregion

        #region Supporting data

        /// <summary>
        /// Carries the drag position of the unplaced current tile. It is built in Awake, not at its
        /// declaration.
        /// </summary>
        private NetworkVariable<TileNetworkData> tileData;

        private NetworkVariable<MeepleNetworkData> meepleData;

        #endregion

        /// <summary>
        /// Every tile instantiated on this board, the starting tile included. A redraw removes the
        /// tile it returns to the deck.
        /// </summary>
        public List<GameObject> tileObjects = new List<GameObject>();
        /// <summary>
        /// Stays at its default until Initialize runs; it takes the Vector2 collider size with z
        /// set to 0.
        /// </summary>
        public Vector3 GridSize { get; private set; }
        /// <summary>
        /// Empty cells next to placed tiles. Being a set, a cell shared by two neighbours appears
        /// only once.
        /// </summary>
        public HashSet<Vector3> nextPositions = new HashSet<Vector3>();
        /// <summary>
        /// Markers for the cells where the current tile fits; the redraw logic treats a count of
        /// zero as "fits nowhere".
        /// </summary>
        public List<GameObject> highlightedTiles = new List<GameObject>();
        public CardDeck Deck { get; set; }
        /// <summary>
        /// Every area graph on the board. Scoring walks this list, so an area missing from it is
        /// never scored.
        /// </summary>
        public List<Graph> Graphs { get; } = new List<Graph>();
        // Tile types drawn for this turn that fit no open position.
        private readonly HashSet<int> unfitTiles = new HashSet<int>();

        /// <summary>
        /// Must run before anything reads GridSize; it reads the size from the base prefab's
        /// BoxCollider2D.
        /// </summary>
        public void Initialize()
        {
            BoxCollider2D collider2D = baseTilePrefab.GetComponent<BoxCollider2D>();
            GridSize = collider2D.size;
        }

        /// <summary>
        /// Places the starting tile at the origin, gives each of its areas its own graph and opens
        /// the cells around it.
        /// </summary>
        private void InitFirstTile()
        {
            GameObject prefab = Deck.GetTile(19);
            Vector3 position = Vector3.zero;
            GameObject obj = Instantiate(prefab, position, Quaternion.identity, this.transform);
            tileObjects.Add(obj);
            Tile tile = obj.GetComponent<Tile>();
            tile.InitInstance(19);
            // Several keys of the vertices dictionary can share one Vertex; Distinct ensures that
            // one shared vertex gets exactly one Graph.
            foreach (Vertex vertex in tile.vertices.Values.Distinct().ToList())
            {
                vertex.Graph = new Graph(vertex);
                Graphs.Add(vertex.Graph);
            }
            nextPositions.AddRange(tile.NextAvailablePositions());

            // Removing objectDrag leaves the starting tile without its drag component.
            Destroy(tile.objectDrag);
            tile.Deselect();
        }

        public override void OnNetworkSpawn()
        {
            Debug.Log("Board Spawned. Ownership: " + IsOwner);
        }

        /// <summary>
        /// A null tile object returns from the whole method, so the meeple block is skipped as
        /// well. Only an unplaced tile or meeple has its position sent.
        /// </summary>
        private void TransmitGameState()
        {
            try
            {
                if (currentTileObject == null) return;

                if (!currentTile.Placed)
                {
                    TileNetworkData data = new TileNetworkData
                    {
                        Position = currentTileObject.transform.position
                    };
                    if (IsOwner)
                    {
                        tileData.Value = data;
                    }
                    else
                    {
                        TransmitTileState_ServerRpc(data);
                    }
                }
            }
            catch (Exception e)
            {
                Debug.Log("Tile data transmission failed");
            }

            try
            {
                if (currentMeepleObject == null) return;

                if (!currentMeeple.IsPlaced)
                {
                    MeepleNetworkData data = new MeepleNetworkData
                    {
                        Position = currentMeepleObject.transform.position
                    };
                    if (IsOwner)
                    {
                        meepleData.Value = data;
                    }
                    else
                    {
                        TransmitMeepleState_ServerRpc(data);
                    }
                }
            }
            catch (Exception e)
            {
                Debug.Log("Meeple data transmission failed");
            }
        }

        /// <summary>
        /// Copies the last synced positions onto the local objects each frame, skipping any object
        /// that is null; an exception is only logged.
        /// </summary>
        private void ConsumeState()
        {
            try
            {
                if (currentTileObject != null)
                {
                    currentTileObject.transform.position = tileData.Value.Position;
                }
                if (currentMeepleObject != null)
                {
                    currentMeepleObject.transform.position = meepleData.Value.Position;
                }
            }
            catch (Exception e)
            {
                Debug.Log("Tile & Meeple data consumption failed");
            }
        }

        /// <summary>
        /// The NetworkVariables are created here, before the object spawns. The deck must exist and
        /// be shuffled before InitFirstTile draws from it.
        /// </summary>
        private void Awake()
        {
            // Write access is given to the owner; the owner writes the live drag position and every
            // peer reads it.
            NetworkVariableWritePermission ownerWritePermission = NetworkVariableWritePermission.Owner;

            tileData = new NetworkVariable<TileNetworkData>(new TileNetworkData { }, NetworkVariableReadPermission.Everyone, ownerWritePermission);
            meepleData = new NetworkVariable<MeepleNetworkData>(new MeepleNetworkData { }, NetworkVariableReadPermission.Everyone, ownerWritePermission);

            Deck = new CardDeck();
            Deck.Shuffle();
            InitFirstTile();
        }

        /// <summary>
        /// The indicator stays hidden until a meeple is in play.
        /// </summary>
        private void Start()
        {
            vertexTypeIndicator.Disable();
        }

        /// <summary>
        /// Does nothing offline; online, the owner pushes positions and the other peers pull them
        /// every frame.
        /// </summary>
        private void Update()
        {
            if (!IsOnline) return;

            if (IsOwner)
                TransmitGameState();
            else
                ConsumeState();
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
        }

        /// <summary>
        /// Moves the object smoothly from the input axes; x and y change independently, so a
        /// diagonal input moves on both.
        /// </summary>
        private void Move(GameObject obj)
        {
            Vector3 pos = obj.transform.position;
            float horizontal = Input.GetAxis("Horizontal");
            float vertical = Input.GetAxis("Vertical");
            if (horizontal != 0)
            {
                pos.x += horizontal * speed * Time.deltaTime;
            }
            if (vertical != 0)
            {
                pos.y += vertical * speed * Time.deltaTime;
            }
            obj.transform.position = pos;
        }

        /// <summary>
        /// Moves one cell per key press. colliderSize.x sets the step on both axes, so with a size
        /// of (2, 2) a press of Up adds 2 to y.
        /// </summary>
        private void StepMove(GameObject obj, Vector3 colliderSize)
        {
            Vector3 pos = obj.transform.position;
            if (Input.GetKeyDown(KeyCode.UpArrow))
            {
                pos.y += colliderSize.x;
            }
            if (Input.GetKeyDown(KeyCode.DownArrow))
            {
                pos.y -= colliderSize.x;
            }
            if (Input.GetKeyDown(KeyCode.RightArrow))
            {
                pos.x += colliderSize.x;
            }
            if (Input.GetKeyDown(KeyCode.LeftArrow))
            {
                pos.x -= colliderSize.x;
            }
            obj.transform.position = pos;
        }

        /// <summary>
        /// Online, only the server draws the tile, so every client spawns the same one; offline,
        /// the tile is drawn here and the state advances at once.
        /// </summary>
        public void PullTile()
        {
            if (IsOnline)
            {
                Debug.Log("In Lobby: " + LobbyManager.InLobby);
                RequestTile_ServerRpc();
            }
            else
            {
                GetTile();
                GameManager.Current.MoveToNextState();
            }
        }

        /// <summary>
        /// The prefab name is parsed as the tile number, so a name that isn't an integer makes
        /// Int32.Parse throw. The tile spawns under the camera with z set to 0 so it lies on the
        /// board plane.
        /// </summary>
        public void GetTile()
        {
            GameObject prefab = Deck.GetTileObj();
            Vector3 position = Camera.main.transform.position;
            position.z = 0;
            currentTileObject = Instantiate(prefab, position, Quaternion.identity, this.transform);
            tileObjects.Add(currentTileObject);
            currentTile = currentTileObject.GetComponent<Tile>();
            int tileNum = Int32.Parse(prefab.name);
            currentTile.InitInstance(tileNum);

            HighlightAvailablePos();
            // If no highlighted position accepts the drawn tile it is returned to the deck and
            // another is drawn; this repeats until one fits or no type left in the deck is untried,
            // and then the player keeps the tile and can only toss it.
            if (highlightedTiles.Count == 0) unfitTiles.Add(tileNum);
            // Example: tile 5 fits nowhere, so unfitTiles becomes {5}. If the deck still holds
            // another type, tile 5 goes back and the draw recurses. If tile 12 also fails, the set
            // becomes {5, 12}, and once no other type remains the else branch clears the set and
            // tile 12 stays.
            if (highlightedTiles.Count == 0 && Deck.HoldsOtherThan(unfitTiles)) RedrawTile();
            else unfitTiles.Clear();
        }

        /// <summary>
        /// Tests each open cell with CheckPlacementAt and puts a marker on each cell that passes.
        /// It does not clear earlier markers, but a redraw happens only when the list is empty, so
        /// none pile up that way.
        /// </summary>
        private void HighlightAvailablePos()
        {
            List<Vector3> accessiblePositions = new List<Vector3>();
            foreach (Vector3 position in nextPositions)
            {
                if (currentTile.CheckPlacementAt(position))
                {
                    accessiblePositions.Add(position);
                }
            }
            foreach (Vector3 position in accessiblePositions)
            {
                GameObject obj = Instantiate(highlightedPositionPrefab, position, Quaternion.identity, this.transform);
                highlightedTiles.Add(obj);
            }
        }

        /// <summary>
        /// Destroys every marker and empties the list, so the next draw starts from zero.
        /// </summary>
        private void HideAvailablePos()
        {
            foreach (GameObject obj in highlightedTiles)
            {
                Destroy(obj);
            }
            highlightedTiles.Clear();
        }

        /// <summary>
        /// Client-side form of GetTile: the server has already chosen tileNum, and the tile spawns
        /// at the given position with z set to 0. The same redraw check follows.
        /// </summary>
        public Tile SpawnTile(int tileNum, Vector2 pos)
        {
            GameObject prefab = Deck.GetTile(tileNum);
            currentTileObject = Instantiate(prefab, pos, Quaternion.identity, this.transform);
            tileObjects.Add(currentTileObject);
            currentTile = currentTileObject.GetComponent<Tile>();
            // The number used from here on comes from the prefab's name, not from the tileNum
            // parameter.
            int _tileNum = Int32.Parse(prefab.name);
            currentTile.InitInstance(_tileNum);

            HighlightAvailablePos();
            if (highlightedTiles.Count == 0) unfitTiles.Add(_tileNum);
            if (highlightedTiles.Count == 0 && Deck.HoldsOtherThan(unfitTiles)) RedrawTile();
            else unfitTiles.Clear();

            return currentTile;
        }

        /* Server RPCs */
        [ServerRpc]
        private void RequestTile_ServerRpc()
        {
            Debug.Log("FireTile SERVER rpc");
            int nextTile = Deck.GetTileIdx();
            FireTile_ClientRpc(nextTile);
            GameManager.Current.MoveToNextState();
        }

        /* Client RPCs */
        [ClientRpc]
        private void FireTile_ClientRpc(int tileNum)
        {
            Debug.Log("FireTile CLIENT rpc");
            SpawnTile(tileNum, Camera.main.transform.position);
        }

        /// <summary>
        /// The caller rotates at once; the echo from the server reaches every client, and the owner
        /// skips it so the tile turns only once there.
        /// </summary>
        public void RotateTile()
        {
            currentTile.Rotate();

            if (IsOnline)
                RotateTile_ServerRpc();
        }

        [ServerRpc]
        private void RotateTile_ServerRpc()
        {
            RotateTile_ClientRpc();
        }

        [ClientRpc]
        private void RotateTile_ClientRpc()
        {
            if (IsOwner) return;
            currentTile.Rotate();
        }

        /// <summary>
        /// Placement is checked locally before anything is sent. Online, it returns true before the
        /// clients have placed the tile.
        /// </summary>
        public bool PlaceTile()
        {
            if (currentTile.CheckPlacement())
            {
                if (IsOnline)
                {
                    PlaceTile_ServerRpc();
                }
                else
                {
                    currentTile.Place();
                    HideAvailablePos();
                    AudioManager.PlaySound("IsPlaced");
                    Debug.LogInGame(GameManager.Current.CurrentPlayer.Name + " placed the tile");
                    GameManager.Current.MoveToNextState();
                }

                return true;
            }
            else
            {
                AudioManager.PlaySound("Failed");
                Debug.LogInGame("Cannot be placed!");
                return false;
            }
        }

        [ServerRpc]
        private void PlaceTile_ServerRpc()
        {
            // The server's current player name is passed along, so every client logs the same
            // name.
            PlaceTile_ClientRpc(GameManager.Current.CurrentPlayer.Name);
            GameManager.Current.MoveToNextState();
        }

        [ClientRpc]
        private void PlaceTile_ClientRpc(string playerName)
        {
            currentTile.Place();
            HideAvailablePos();
            AudioManager.PlaySound("IsPlaced");
            Debug.LogInGame(playerName + " placed the tile");
        }

        /// <summary>
        /// Removes the tile without placing it, so nextPositions stays unchanged and the cell stays
        /// open.
        /// </summary>
        public void TossTile()
        {
            if (IsOnline)
            {
                TossTile_ServerRpc();
            }
            else
            {
                Destroy(currentTileObject);
                currentTileObject = null;
                HideAvailablePos();
                Debug.LogInGame(GameManager.Current.CurrentPlayer.Name + " tossed the tile");
                GameManager.Current.MoveToNextState();
            }
        }

        [ServerRpc]
        private void TossTile_ServerRpc()
        {
            TossTile_ClientRpc(GameManager.Current.CurrentPlayer.Name);
            GameManager.Current.MoveToNextState();
        }

        [ClientRpc]
        private void TossTile_ClientRpc(string playerName)
        {
            Destroy(currentTileObject);
            currentTileObject = null;
            HideAvailablePos();
            Debug.LogInGame(playerName + " tossed the tile");
        }

        /// <summary>
        /// Offline, the returned tile leaves tileObjects, its index goes back to the deck, and
        /// GetTile draws again, which may redraw again. Online, the server picks the next index and
        /// every client swaps its tile.
        /// </summary>
        public void RedrawTile()
        {
            if (IsOnline)
            {
                RedrawTile_ServerRpc();
            }
            else
            {
                tileObjects.Remove(currentTileObject);
                // Hidden at once: Destroy waits for the frame's end, and the tile would still be
                // found as a neighbour of the next one.
                currentTileObject.SetActive(false);
                Destroy(currentTileObject);
                Deck.ReturnTile(currentTile.Index);
                GetTile();
            }
        }

        [ServerRpc]
        private void RedrawTile_ServerRpc()
        {
            // The server only draws here; each client returns its old tile in the ClientRpc.
            int nextTile = Deck.GetTileIdx();
            RedrawTile_ClientRpc(nextTile);
        }

        [ClientRpc]
        private void RedrawTile_ClientRpc(int tileNum)
        {
            currentTileObject.SetActive(false);
            Destroy(currentTileObject);
            Deck.ReturnTile(currentTile.Index);
            SpawnTile(tileNum, Camera.main.transform.position);
        }

        /// <summary>
        /// Spawns the meeple on the current tile's position and snaps it to the nearest spot before
        /// the state advances.
        /// </summary>
        public void PullMeeple()
        {
            if (IsOnline)
            {
                PullMeeple_ServerRpc();
            }
            else
            {
                currentMeepleObject = Instantiate(meeplePrefab, currentTileObject.transform.position, Quaternion.identity, this.transform);
                currentMeeple = currentMeepleObject.GetComponent<Meeple>();
                currentMeeple.InitInstance(GameManager.Current.CurrentPlayer, currentTile);
                currentMeeple.SnapToClosest();

                GameManager.Current.MoveToNextState();
            }
        }

        /// <summary>
        /// Unlike PullMeeple, this uses the given position with no snap and leaves the state alone.
        /// playerID is cast to ulong for the lookup.
        /// </summary>
        public Meeple SpawnMeeple(int playerID, Tile tile, Vector2 position)
        {
            Player player = GameManager.Current.GetPlayerByID((ulong)playerID);
            currentMeepleObject = Instantiate(meeplePrefab, position, Quaternion.identity, this.transform);
            currentMeeple = currentMeepleObject.GetComponent<Meeple>();
            currentMeeple.InitInstance(player, tile);
            return currentMeeple;
        }

        [ServerRpc]
        private void PullMeeple_ServerRpc()
        {
            // Sends the player index, and each client resolves it through its own Players list.
            PullMeeple_ClientRpc(GameManager.Current.currentPlayerIndex);
            GameManager.Current.MoveToNextState();
        }

        [ClientRpc]
        private void PullMeeple_ClientRpc(int currentPlayerIdx)
        {
            Player currentPlayer = GameManager.Current.Players[currentPlayerIdx];
            currentMeepleObject = Instantiate(meeplePrefab, currentTileObject.transform.position, Quaternion.identity, this.transform);
            currentMeeple = currentMeepleObject.GetComponent<Meeple>();
            currentMeeple.InitInstance(currentPlayer, currentTile);
            currentMeeple.SnapToClosest();
        }

        /// <summary>
        /// Only online play needs this: the other peers refresh the vertex info that the owner has
        /// already computed.
        /// </summary>
        public void OnMeepleMoved()
        {
            if (IsOnline)
                OnMeepleMoved_ServerRpc();
        }

        [ServerRpc]
        public void OnMeepleMoved_ServerRpc()
        {
            OnMeepleMoved_ClientRpc();
        }

        [ClientRpc]
        public void OnMeepleMoved_ClientRpc()
        {
            if (IsOwner) return;
            currentMeeple.UpdateVertexInfo();
        }

        /// <summary>
        /// Same flow as PlaceTile. The log uses the type of the vertex that the meeple sits on.
        /// </summary>
        public bool PlaceMeeple()
        {
            if (currentMeeple.CheckPlacement())
            {
                if (IsOnline)
                {
                    PlaceMeeple_ServerRpc();
                }
                else
                {
                    currentMeeple.Place();
                    vertexTypeIndicator.Disable();
                    AudioManager.PlaySound("IsPlaced");
                    Debug.LogInGame($"{GameManager.Current.CurrentPlayer.Name} placed a seed on {currentMeeple.Vertex.Type}");
                    GameManager.Current.MoveToNextState();
                }

                return true;
            }
            else
            {
                AudioManager.PlaySound("Failed");
                Debug.LogInGame("Cannot be placed");
                return false;
            }
        }

        [ServerRpc]
        private void PlaceMeeple_ServerRpc()
        {
            PlaceMeeple_ClientRpc(GameManager.Current.CurrentPlayer.Name);
            GameManager.Current.MoveToNextState();
        }

        [ClientRpc]
        private void PlaceMeeple_ClientRpc(string playerName)
        {
            vertexTypeIndicator.Disable();
            currentMeeple.Place();
            AudioManager.PlaySound("IsPlaced");
            Debug.LogInGame($"{playerName} placed a seed on {currentMeeple.Vertex.Type}");
        }

        /// <summary>
        /// Online, the state advances inside the ClientRpc on each peer, not in the ServerRpc as in
        /// the other pairs.
        /// </summary>
        public void CancelMeeple()
        {
            if (IsOnline)
            {
                CancelMeeple_ServerRpc();
            }
            else
            {
                Destroy(currentMeepleObject);
                currentMeeple = null;
                vertexTypeIndicator.Disable();

                GameManager.Current.MoveToNextState();
            }
        }

        [ServerRpc]
        private void CancelMeeple_ServerRpc()
        {
            CancelMeeple_ClientRpc();
        }

        [ClientRpc]
        private void CancelMeeple_ClientRpc()
        {
            Destroy(currentMeepleObject);
            currentMeeple = null;
            vertexTypeIndicator.Disable();

            GameManager.Current.MoveToNextState();
        }

        /// <summary>
        /// Advances the state twice in one call; online, only the server advances it.
        /// </summary>
        public void SkipMeeple()
        {
            if (IsOnline)
            {
                SkipMeeple_ServerRpc();
            }
            else
            {
                GameManager.Current.MoveToNextState();
                GameManager.Current.MoveToNextState();
            }
        }

        [ServerRpc]
        private void SkipMeeple_ServerRpc()
        {
            GameManager.Current.MoveToNextState();
            GameManager.Current.MoveToNextState();
        }

        /// <summary>
        /// During play, only complete, unscored graphs that aren't meadows score, through
        /// Score(false). fxEnabled = false scores silently.
        /// </summary>
        public void Score(bool fxEnabled = true)
        {
            foreach (Graph graph in Graphs)
            {
                if (graph.Type != AreaType.Meadow && !graph.IsScored && graph.IsComplete)
                {
                    graph.Score(false);
                    UnityEngine.Debug.Log("Graph " + graph.ID + " of Type " + graph.Type + " complete " + graph.IsComplete + " vertex count " + graph.Vertices.Count);
                    if (fxEnabled)
                    {
                        Debug.LogInGame($"{graph.Type} completed!");
                        AudioManager.PlaySound("Score added");
                    }
                }
            }
        }

        /// <summary>
        /// Calls Score(true) on every graph, whatever its type, completion or scored flag.
        /// </summary>
        public void ScoreEndGame()
        {
            foreach (Graph graph in Graphs)
            {
                graph.Score(true);
            }
        }

        /// <summary>
        /// Must run after the tile reaches its final cell: that cell leaves nextPositions, and its
        /// open neighbours join the set without duplicates.
        /// </summary>
        public void Deselect()
        {
            HideAvailablePos();
            nextPositions.Remove(currentTile.transform.position);
            nextPositions.AddRange(currentTile.NextAvailablePositions());

            if (currentMeeple != null) currentMeeple.Deselect();
            currentTile.Deselect();
        }

        /// <summary>
        /// Logs each graph's id, type, completion and vertex count in game.
        /// </summary>
        public void PrintGraphs()
        {
            foreach (Graph graph in Graphs)
            {
                Debug.LogInGame("Graph " + graph.ID + " of Type " + graph.Type + " complete " + graph.IsComplete + " vertex count " + graph.Vertices.Count);
            }
        }

        public void ShowGraphs()
        {
            foreach (Graph graph in Graphs)
            {
                graph.Show();
            }
        }

        public void HideGraphs()
        {
            foreach (Graph graph in Graphs)
            {
                graph.Hide();
            }
        }
    }
}
