/*
 * Models one board tile whose sides map to Vertex objects, and decides where it may be placed and
 * how its vertices join the board's graphs. FindNext rebuilds Neighbours from a temporarily
 * enlarged collider overlap; CheckPlacement compares each touching main side's vertex type with
 * the facing vertex of that neighbour, and CheckPlacementAt repeats the test for all four
 * rotations at a trial position. Place, once only, records this tile in each neighbour, joins
 * facing vertices and road corners through ConnectVertices, then gives every side still without a
 * graph a new graph registered with the board. Rotate remaps the side keys so these lookups follow
 * the tile's turned orientation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sirenix.OdinInspector;
using Sirenix.Serialization;
using UnityEngine;
using Managers;

namespace Gameplay {
    public class Tile : SerializedMonoBehaviour {
        public enum Side {
            Top,
            Bottom,
            Left,
            Right,
            TopLeft,
            TopRight,
            BottomLeft,
            BottomRight,
            Center
        }

        /// <summary>
        /// Tolerance in the floats comparison
        /// </summary>
        public static readonly double Difference = 0.05;

        /// <summary>
        /// Index in the full deck collection
        /// </summary>
        public int Index { get; private set; } 

        public bool Placed { get; private set; }
        /// <summary>
        /// Public backing field for Shield, which Graph.ScoreCity reads through the getter.
        /// </summary>
        public bool shield;

        public bool Shield {
            get => shield;
            private set => shield = value;
        }

        public SerializableDictionary<Side, Vertex> vertices = new();
        /// <summary>
        /// Keyed by the side of this tile where the other tile lies: only the four main sides, or
        /// Center for a tile at the same spot. Filled by FindNext and, for already placed tiles, by
        /// a neighbour's Place.
        /// </summary>
        public readonly Dictionary<Side, Tile> Neighbours = new();
        /// <summary>
        /// Rebuilt as a new HashSet on every read, so one Vertex stored under several sides appears
        /// once.
        /// </summary>
        public HashSet<Vertex> Vertices => vertices.Values.ToHashSet();

        public int Rotation { get; private set; }

        public BoxCollider2D tileCollider;
        public GameObject outline;
        public ObjectDrag objectDrag;

        /// <summary>
        /// Static, so all tiles share the size captured by the latest Awake; GetSurroundings
        /// changes the collider size for a moment and restores this value.
        /// </summary>
        private static Vector3 colliderSize;

        private void Awake() {
            tileCollider = GetComponent<BoxCollider2D>();
            colliderSize = tileCollider.size;
        }

        private void Start() {
            objectDrag = GetComponent<ObjectDrag>();
            objectDrag.Initialize(GameManager.Current.board.GridSize);
            HideVertices();
        }

        /// <summary>
        /// Actions after instantiating tile prefab
        /// </summary>
        /// <param name="i">Index in the card deck collection</param>
        public void InitInstance(int i) {
            Index = i;
            // Vertices whose Initialized is already true are skipped.
            foreach (Side side in vertices.Keys) {
                if (!vertices[side].Initialized)
                    vertices[side].InitInstance(this);
            }
        }

        /// <summary>
        /// Rotate tile by 90 degrees
        /// </summary>
        public void Rotate() {
            // Turns the side map a quarter clockwise: the vertex that was Left becomes Top, Top
            // becomes Right, and so on, with corners moving the same way while Center stays. All
            // eight edge and corner keys must exist, or the lookup throws. Four calls bring the
            // map, the transform and Rotation back to where they started.
            SerializableDictionary<Side, Vertex> newVertices = new();
            newVertices.Add(Side.Top, vertices[Side.Left]);
            newVertices.Add(Side.Right, vertices[Side.Top]);
            newVertices.Add(Side.Bottom, vertices[Side.Right]);
            newVertices.Add(Side.Left, vertices[Side.Bottom]);
            newVertices.Add(Side.TopLeft, vertices[Side.BottomLeft]);
            newVertices.Add(Side.TopRight, vertices[Side.TopLeft]);
            newVertices.Add(Side.BottomRight, vertices[Side.TopRight]);
            newVertices.Add(Side.BottomLeft, vertices[Side.BottomRight]);
            if (vertices.ContainsKey(Side.Center))
                newVertices.Add(Side.Center, vertices[Side.Center]);

            vertices = newVertices;
            transform.Rotate(Vector3.back * 90);
            Rotation += 1;
            Rotation %= 4;
        }

        /// <summary>
        /// Get positions of neighbour tiles that can be interacted with
        /// </summary>
        /// <returns></returns>
        public List<Vector3> NextAvailablePositions() {
            List<Vector3> nextPositions = new();
            // Main sides without a known neighbour give candidate positions one collider size
            // away; the result depends on Neighbours as last filled.
            foreach (Side side in MainSides().Where(side => !Neighbours.Keys.Contains(side)))
                nextPositions.Add(NextPosition(side));

            return nextPositions;
        }

        /// <summary>
        /// Board uses this method to highlight available positions while tile is in action
        /// </summary>
        /// <param name="pos">Checking position</param>
        /// <returns></returns>
        public bool CheckPlacementAt(Vector3 pos) {
            Vector3 prevPos = transform.position;
            transform.position = pos;
            
            bool res = false;
            // All four rotations always run, even after a match, so the tile ends in its original
            // orientation; res only remembers whether any rotation fit.
            for (int i = 0; i < 4; i++) {
                if (!res) res = CheckPlacement(false);
                Rotate();
            }

            // Position is restored, but Neighbours still holds what was found at pos.
            transform.position = prevPos;
            return res;
        }

        /// <summary>
        /// Perform check and log in game if tile can not be placed
        /// </summary>
        /// <param name="logInGame">Set true if log in game needed</param>
        /// <returns>True == everything is fine</returns>
        public bool CheckPlacement(bool logInGame = false) {
            FindNext();
            
            if (Neighbours.Keys.Count == 0) {
                if (logInGame) Carcassonne.Debug.LogInGame("No neighbours", true);
                return false;
            }

            // A Center entry means another tile sits at the same position.
            if (Neighbours.ContainsKey(Side.Center)) {
                if (logInGame) Carcassonne.Debug.LogInGame("Overlapping another tile", true);
                return false;
            }

            // Only main sides reach this loop, since Center returned above. Example: if this
            // tile's Top vertex is Road, the neighbour above must have a Road vertex at its
            // Bottom.
            foreach (Side key in Neighbours.Keys) {
                if (vertices[key].Type != Neighbours[key].vertices[Opposite(key)].Type) {
                    if (logInGame) Carcassonne.Debug.LogInGame("Sides types do not match!", true);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Connect vertices
        /// </summary>
        public void Place() {
            if (Placed) return;
            FindNext();
            // Each neighbour's own entry on the facing side is set to this tile, added or
            // overwritten, so links hold both ways.
            foreach (Side side in Neighbours.Keys) {
                if (!Neighbours[side].Neighbours.ContainsKey(Opposite(side))) {
                    Neighbours[side].Neighbours.Add(Opposite(side), this);
                }
                else
                    Neighbours[side].Neighbours[Opposite(side)] = this;

                ConnectVertices(vertices[side], Neighbours[side].vertices[Opposite(side)]);
            }

            // connect partial roads
            foreach (Side side in Neighbours.Keys) {
                // Road sides also link their two corner vertices to the neighbour's mirrored
                // corners. Example for Top: OppositeSubSidesInDir gives BottomLeft and
                // BottomRight, and SubSideInDir maps them to TopLeft and TopRight, so our TopLeft
                // joins the neighbour's BottomLeft.
                if (vertices[side].Type == AreaType.Road) {
                    foreach (Side neighbourSub in OppositeSubSidesInDir(side)) {
                        Side sub = SubSideInDir(side, neighbourSub);
                        ConnectVertices(vertices[sub], Neighbours[side].vertices[neighbourSub]);
                    }
                }
            }

            // Runs after all connections, so only vertices still without a graph start one. Sides
            // excludes Center, so a Center vertex gets no graph here.
            foreach (Side side in Sides()) {
                if (vertices[side].Graph == null) {
                    vertices[side].Graph = new Graph(vertices[side]);
                    GameManager.Current.board.Graphs.Add(vertices[side].Graph);
                }
            }

            Destroy(objectDrag);
            Placed = true;
        }

        private List<Collider2D> GetSurroundings() {
            // The collider is widened to 4 by 4 only for this overlap query against the "Tiles"
            // layer, then set back to colliderSize.
            tileCollider.size = new Vector3(4, 4, 0);
            ContactFilter2D filter = new ContactFilter2D();
            filter.SetLayerMask(LayerMask.GetMask(new[] { "Tiles" }));
            filter.useLayerMask = true;

            List<Collider2D> results = new(9);
            tileCollider.OverlapCollider(filter, results);
            tileCollider.size = colliderSize;
            
            return results;
        }

        /// <summary>
        /// Find all present neighbours
        /// </summary>
        private void FindNext() {
            Neighbours.Clear();
            
            List<Collider2D> results = GetSurroundings();

            for (int i = 0; i < results.Count; i++) {
                GameObject g = results[i].gameObject;
                if (g.CompareTag("Tile")) {
                    // An adjacent tile is one whose squared distance equals colliderSize.x squared
                    // within Difference; its normalized offset then picks the side. Example: with
                    // colliderSize.x of 1, a tile at offset (0, 1) gives squared distance 1 and
                    // direction y = 1, so it is stored as Top.
                    Vector3 diff = g.transform.position - gameObject.transform.position;

                    // positions are snapped to grid so there can be some inconsistency
                    if (Math.Abs(diff.sqrMagnitude - new Vector3(colliderSize.x, 0, 0).sqrMagnitude) <= Difference) {
                        diff = diff.normalized;
                        if (Math.Abs(diff.y - 1) <= Difference) {
                            Neighbours.Add(Side.Top, g.GetComponent<Tile>());
                        }
                        else if (Math.Abs(diff.x - 1) <= Difference) {
                            Neighbours.Add(Side.Right, g.GetComponent<Tile>());
                        }
                        else if (Math.Abs(diff.y - -1) <= Difference) {
                            Neighbours.Add(Side.Bottom, g.GetComponent<Tile>());
                        }
                        else if (Math.Abs(diff.x - -1) <= Difference) {
                            Neighbours.Add(Side.Left, g.GetComponent<Tile>());
                        }
                    }
                    
                    // For adjacent tiles diff is now a unit vector and fails this test; a tile
                    // whose offset is within Difference on both axes is taken as Center, and only
                    // the first such tile is kept.
                    if (Math.Abs(diff.x) > Difference || Math.Abs(diff.y) > Difference || Neighbours.ContainsKey(Side.Center)) continue;
                    Neighbours.Add(Side.Center, g.GetComponent<Tile>());
                }
            }
        }

        /// <summary>
        /// Finds the position that could possibly have a tile in a certain direction
        /// </summary>
        /// <param name="side">Direction</param>
        /// <returns>3D position</returns>
        private Vector3 NextPosition(Side side) {
            // Non-main sides fall through and return the tile's own position.
            Vector3 addPos = transform.position;
            switch (side) {
                case Side.Top:
                    addPos.y += colliderSize.y;
                    break;
                case Side.Left:
                    addPos.x -= colliderSize.x;
                    break;
                case Side.Right:
                    addPos.x += colliderSize.x;
                    break;
                case Side.Bottom:
                    addPos.y -= colliderSize.y;
                    break;
            }

            return addPos;
        }

        /// <summary>
        /// Connect graphs
        /// </summary>
        /// <param name="v1">Vertex 1</param>
        /// <param name="v2">Vertex 2</param>
        private void ConnectVertices(Vertex v1, Vertex v2) {
            // Edges are added both ways. If v1 has no graph it joins v2's graph; if both have
            // graphs with different IDs, v2's graph is merged into v1's and removed from the
            // board.
            v1.AddEdge(v2);
            v2.AddEdge(v1);

            if (v1.Graph == null) {
                v1.Graph = v2.Graph;
                v1.Graph.AddVertex(v1);
            } else if (v1.Graph.CompareTo(v2.Graph) != 0) {
                v2.Graph.Merge(v1.Graph);
            }
        }

        /// <summary>
        /// Tells the main side facing the given one
        /// </summary>
        /// <param name="side">Main side</param>
        /// <returns>Opposite main side</returns>
        private static Side Opposite(Side side) {
            // Only main sides are mapped; any other side yields Top.
            switch (side) {
                case Side.Top:
                    return Side.Bottom;
                case Side.Right:
                    return Side.Left;
                case Side.Bottom:
                    return Side.Top;
                case Side.Left:
                    return Side.Right;
            }

            return Side.Top;
        }

        /// <summary>
        /// Tells partial road's main side that should be connected with an opposite partial road
        /// </summary>
        /// <param name="side">Our partial road</param>
        /// <returns>Main side from previous background tile that this partial should connect to</returns>
        public static Side[] OppositeSubSidesInDir(Side side) {
            // Gives the neighbour's corner sides along the shared edge; null for a corner or
            // Center input.
            switch (side) {
                case Side.Top:
                    return new[] { Side.BottomLeft, Side.BottomRight };
                case Side.Bottom:
                    return new[] { Side.TopLeft, Side.TopRight };
                case Side.Left:
                    return new[] { Side.TopRight, Side.BottomRight };
                case Side.Right:
                    return new[] { Side.TopLeft, Side.BottomLeft };
            }

            return null;
        }

        /// <summary>
        /// Tells partial road's sub side that should be connected with an opposite partial road
        /// </summary>
        /// <param name="mainSub">Main side from previous background tile that this partial should connect to</param>
        /// <param name="subSide">Our partial road</param>
        /// <returns>Partial side from previous background tile that this partial should connect to</returns>
        private static Side SubSideInDir(Side mainSub, Side subSide) {
            // Mirrors a neighbour's corner across the shared edge to the matching corner on this
            // tile; pairs not listed yield Top.
            switch (mainSub) {
                case Side.Top:
                    switch (subSide) {
                        case Side.BottomLeft: return Side.TopLeft;
                        case Side.BottomRight: return Side.TopRight;
                    }

                    break;
                case Side.Bottom:
                    switch (subSide) {
                        case Side.TopLeft: return Side.BottomLeft;
                        case Side.TopRight: return Side.BottomRight;
                    }

                    break;
                case Side.Left:
                    switch (subSide) {
                        case Side.TopRight: return Side.TopLeft;
                        case Side.BottomRight: return Side.BottomLeft;
                    }

                    break;
                case Side.Right:
                    switch (subSide) {
                        case Side.TopLeft: return Side.TopRight;
                        case Side.BottomLeft: return Side.BottomRight;
                    }

                    break;
            }

            return Side.Top;
        }

        /// <summary>
        /// This order sets the order in which Place creates new graphs.
        /// </summary>
        public static Side[] Sides() {
            return new[] {
                Side.Top, Side.Right, Side.Bottom, Side.Left, Side.TopRight, Side.BottomRight, Side.TopLeft, Side.BottomLeft
            };
        }

        public static Side[] MainSides() {
            return new[] { Side.Top, Side.Right, Side.Bottom, Side.Left };
        }

        public static Side[] SubSides() {
            return new[] { Side.TopRight, Side.BottomRight, Side.TopLeft, Side.BottomLeft };
        }

        /// <summary>
        /// Tells which partial sides could get connected with a given side
        /// </summary>
        /// <param name="side"></param>
        /// <returns></returns>
        public static Side[] NextSides(Side side) {
            // A main side maps to its two corners and a corner to the two main sides it touches,
            // for example TopLeft gives Top and Left; Center gives null.
            switch (side) {
                case Side.Top:
                    return new[] { Side.TopLeft, Side.TopRight };
                case Side.Bottom:
                    return new[] { Side.BottomLeft, Side.BottomRight };
                case Side.Left:
                    return new[] { Side.TopLeft, Side.BottomLeft };
                case Side.Right:
                    return new[] { Side.TopRight, Side.BottomRight };
                case Side.TopLeft:
                    return new[] { Side.Top, Side.Left };
                case Side.TopRight:
                    return new[] { Side.Top, Side.Right };
                case Side.BottomLeft:
                    return new[] { Side.Bottom, Side.Left };
                case Side.BottomRight:
                    return new[] { Side.Bottom, Side.Right };
            }

            return null;
        }

        public void ShowVertices() {
            foreach (Vertex ver in Vertices)
                ver.gameObject.SetActive(true);
        }

        public void HideVertices() {
            foreach (Vertex ver in Vertices)
                ver.gameObject.SetActive(false);
        }

        public void ShowAvailableVertices() {
            foreach (Vertex ver in Vertices)
                ver.ShowAvailable();
        }

        public void HideAvailableVertices() {
            foreach (Vertex ver in Vertices)
                ver.HideAvailable();
        }

        public void Deselect() {
            // Any exception from destroying the outline is written to the console and ignored, so
            // available vertices are still hidden afterwards.
            try {
                Destroy(outline);
            }
            catch (Exception e) {
                Console.WriteLine(e);
            }

            HideAvailableVertices();
        }
    }
}
