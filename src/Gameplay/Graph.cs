/*
 * Groups same-typed vertices into one region, holds the meeples placed on it and pays points when
 * it is scored. Tile.ConnectVertices builds it: a vertex without a graph joins its partner's graph
 * through AddVertex, and two different graphs are combined through Merge, which also drops the
 * absorbed graph from the board's list. Score picks a formula by Type, pays the same amount to
 * every player with the most meeples in the graph, then returns and clears all of those meeples.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Managers;

namespace Gameplay {
    public class Graph : IComparable {
        public readonly int ID; 
        /// <summary>
        /// Shared by all graphs and increased once per construction, so IDs run 2000, 2001, 2002 in
        /// creation order.
        /// </summary>
        private static int idGen = 2000;

        // unique ID is needed for ordering the graphs to avoid object race problem
        public readonly AreaType Type;
        public readonly List<Vertex> Vertices = new();
        public readonly List<Meeple> Meeples = new();

        public Graph(Vertex firstVertex) {
            Vertices.Add(firstVertex);
            Type = firstVertex.Type;
            ID = idGen;
            idGen++;
        }

        public bool IsTaken => Meeples.Count != 0;

        public bool IsComplete => Vertices.All(x => x.IsComplete);

        public bool IsScored { get; private set; }

        public void AddVertex(Vertex toAdd) {
            if (Vertices.Contains(toAdd)) return;
            if (toAdd.Type != Type) return;
            Vertices.Add(toAdd);
        }

        public void AddMeeple(Meeple meepleToAdd) {
            Meeples.Add(meepleToAdd);
        }

        /// <summary>
        /// Moves this graph's content into other: each vertex is repointed to other and appended to
        /// its list, the meeples are appended, and this graph is removed from the board's list.
        /// </summary>
        public void Merge(Graph other) {
            for (int i = 0; i < Vertices.Count; i++) {
                Vertices[i].Graph = other;
            }

            other.Vertices.AddRange(Vertices);
            other.Meeples.AddRange(Meeples);
            GameManager.Current.board.Graphs.Remove(this);
        }

        public void Score(bool endGame) {
            // Mid-game only complete graphs score, while at end of game every graph scores.
            // IsScored is set even when no meeple is present and no points are paid.
            if (!endGame && !IsComplete) return;
            IsScored = true;
            int score = Vertices.Count;
            switch (Type) {
                case AreaType.Field: 
                    // Example: three vertices, one of them on a shield tile, give ScoreCity 4, so
                    // 8 mid-game and 4 at end of game.
                    score = endGame
                            ? ScoreCity()
                            : ScoreCity() * 2;
                    break;
                case AreaType.Road:
                    score = ScoreRoad();
                    break;
                case AreaType.Yard:
                    // A complete graph of this type scores a fixed 9 mid-game; at end of game it
                    // gets ScoreMonastery's neighbour count plus one.
                    score = endGame ? ScoreMonastery() : 9;
                    break;
                case AreaType.Meadow:
                    if (endGame) score = ScoreField();
                    break;
            }

            if (Meeples.Count == 0) return;
            
            var groups = Meeples
                .GroupBy(x => x.Player) // group meeples by player
                .OrderByDescending(grp => grp.Count());
                     
            // get the max count of meeples in the graph
            int maxCount = groups.Max(x => x.Count());

            // find out which groups (1 or more players if more sc match between players) have the most meeples in the graph
            var maxGroups = new List<Player>();
            // Ties share the win: with two meeples each for two players and one for a third, both
            // leaders get the full score and the third gets nothing.
            foreach (var g in groups) {
                if (g.Count() == maxCount) maxGroups.Add(g.Key);
            }

            // iterate over players with meeples in this graph and add points to the player who has more
            foreach (var player in maxGroups) {
                player.AddPoints(score);
            }
            
            // return meeples to players
            foreach (var meeple in Meeples) {
                meeple.Return();
            }

            Meeples.Clear();
        }

        private int ScoreCity() {
            int score = Vertices.Count;
            // One point is added per vertex of this graph whose tile has Shield set, so a shield
            // tile contributing two vertices adds two.
            var shields = Vertices.FindAll(x => x.tile.Shield);
            score += shields.Count; // +1 for every tile with shield
            return score;
        }

        private int ScoreRoad() {
            return Vertices.Count;
        }

        private int ScoreMonastery() {
            int score = 0;
            if (Vertices.FirstOrDefault() is Monastery monastery)
                score = monastery.NeighboursCount;
            return score + 1;
        }

        private int ScoreField() {
            int score = 0;
            var cities = new List<Graph>();
            
            foreach (var vertex in Vertices) {
                var tile = vertex.tile;

                foreach (var (side, vert) in tile.vertices.Where(x => x.Value == vertex)) {
                    var nextSides = Tile.NextSides(side);
                    if (nextSides == null) continue;
                    foreach (var nextSide in nextSides) {
                        // Each adjacent Field graph is counted at most once: it is recorded in
                        // cities even when incomplete, so it is never revisited, and only complete
                        // ones add 3.
                        var neighbour = tile.vertices[nextSide];
                        
                        // if it's a city and it's not yet seen in this graph
                        if (neighbour.Type != AreaType.Field || cities.Contains(neighbour.Graph)) continue; 
                        
                        // if it's completed
                        if (neighbour.Graph.IsComplete) score += 3;

                        cities.Add(neighbour.Graph);
                    }
                }
            }

            return score;
        }

        public int CompareTo(object obj) {
            if (obj == null) return 1;

            if (obj is Graph other) {
                return ID.CompareTo(other.ID);
            }

            throw new ArgumentException("Object is not a Graph");
        }

        // ------- Highlighting all the vertices in graph on hover ----------

        public void Show() {
            foreach (var vertex in Vertices)
                vertex.Show();
        }

        public void Hide() {
            foreach (var vertex in Vertices)
                vertex.Hide();
        }

        public void Select() {
            foreach (var vertex in Vertices)
                vertex.Select();
        }

        public void Deselect() {
            foreach (var vertex in Vertices)
                vertex.Deselect();
        }
    }
}
