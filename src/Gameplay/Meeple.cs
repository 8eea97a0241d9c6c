using System.Linq;
using Managers;
using UnityEngine;

namespace Gameplay {
    /// <summary>
    /// A player figure dragged onto a tile and bound to its nearest vertex.
    /// </summary>
    public class Meeple : MonoBehaviour {
        public Player Player { get; private set; }
        public Vertex Vertex { get; private set; }
        public bool IsPlaced { get; private set; }

        public GameObject outline; // highlight that appears upon hover
        public Tile tile; // meeple is placed on a tile when it's placed on a field

        private SpriteRenderer sr;
        private ObjectDrag objectDrag;

        private void Awake() {
            sr = GetComponent<SpriteRenderer>();
            objectDrag = GetComponent<ObjectDrag>();
            objectDrag.Initialize(OnMoved);
        }

        /// <summary>
        /// Changes color according to the player and binds the meeple to the tile it was placed on
        /// </summary>
        /// <param name="player">Player who has the tile</param>
        /// <param name="tile">Tile that is being placed</param>
        public void InitInstance(Player player, Tile tile) {
            Player = player;
            sr.color = player.Color;
            this.tile = tile;
        }

        /// <summary>
        /// Adjusts info on the meeple's new placement
        /// </summary>
        public void OnMoved() {
            GameManager.Current.board.OnMeepleMoved();
            UpdateVertexInfo();
        }

        /// <summary>
        /// Passes an empty string to the indicator when no vertex is found.
        /// </summary>
        public void UpdateVertexInfo() {
            Vertex = FindClosestVertex();
            GameManager.Current.board.vertexTypeIndicator.UpdateVertexText(Vertex != null ? Vertex.Type.ToString() : "");
        }

        /// <summary>
        /// Requires a vertex; a null result would throw on the position read.
        /// </summary>
        public void SnapToClosest() {
            UpdateVertexInfo();
            transform.position = Vertex.transform.position;
        }

        /// <summary>
        /// Perform check and log in game if meeple can not be placed
        /// </summary>
        /// <returns>True == everything is fine</returns>
        public bool CheckPlacement() {
            Vertex = FindClosestVertex(); // find closest vertex
            if (Vertex == null) {
                Carcassonne.Debug.LogInGame("Placement point is not valid", true);
                return false;
            }

            if (Vertex.Graph.IsTaken) {
                Carcassonne.Debug.LogInGame("This territory is already taken", true);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Binds the meeple to the vertex it was placed on
        /// </summary>
        public void Place() {
            // Guards against taking a second figure from the player if Place runs twice.
            if (IsPlaced) return;
            Vertex = FindClosestVertex();
            // The player's count drops before the figure joins the vertex's graph.
            Player.TakeMeeple();
            Vertex.AddMeeple(this);
            // Removing the drag component freezes the figure once placed.
            Destroy(objectDrag);
            IsPlaced = true;
        }

        /// <summary>
        /// Gives the figure back to the player's count and removes it from the scene.
        /// </summary>
        public void Return() {
            Player.ReturnMeeple();
            Destroy(gameObject);
        }

        public void Deselect() {
            if (outline != null) Destroy(outline);
        }

        /// <summary>
        /// Find the vertex that the meeple is closest to
        /// </summary>
        /// <returns>Vertex component</returns>
        public Vertex FindClosestVertex() {
            // Squared distances are enough for comparison and avoid a square root.
            double dist = (tile.Vertices.First().transform.position - transform.position).sqrMagnitude;
            var newPlace = tile.Vertices.First();
            for (int i = 1; i < tile.Vertices.Count; i++) {
                Vertex currentVertex = tile.Vertices.ElementAt(i);
                double currentDist = (currentVertex.transform.position - transform.position).sqrMagnitude;
                if (currentDist < dist) {
                    dist = currentDist;
                    newPlace = currentVertex;
                }
            }

            return newPlace;
        }
    }
}
