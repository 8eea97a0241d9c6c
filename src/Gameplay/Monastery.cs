/*
 * Implements a yard-type vertex that looks at the eight tiles around its own tile. It reaches
 * diagonal tiles by going through the top and bottom neighbours to their left and right links.
 * IsComplete asks for every one of those tiles to be present. NeighboursCount counts how many are
 * present. On setup, each instance creates its own Graph and adds it to the current board's graph
 * list.
 */
namespace Gameplay
{
    public class Monastery : Vertex
    {
        public Monastery() => type = AreaType.Yard;

        public override bool IsComplete
        {
            get
            {
                // Diagonals are found only through the top and bottom tiles. A diagonal whose top
                // or bottom neighbour is missing stays null, even if the tile beside it exists.
                var neighbours = tile.Neighbours;
                var count = neighbours.Count;
                var top = neighbours.ContainsKey(Tile.Side.Top) ? tile.Neighbours[Tile.Side.Top] : null;
                var topLeft = top != null && top.Neighbours.ContainsKey(Tile.Side.Left) ? top.Neighbours[Tile.Side.Left] : null;
                var topRight = top != null && top.Neighbours.ContainsKey(Tile.Side.Right) ? top.Neighbours[Tile.Side.Right] : null;
                var bottom = neighbours.ContainsKey(Tile.Side.Bottom) ? tile.Neighbours[Tile.Side.Bottom] : null;
                var bottomLeft = bottom != null && bottom.Neighbours.ContainsKey(Tile.Side.Left) ? bottom.Neighbours[Tile.Side.Left] : null;
                var bottomRight = bottom != null && bottom.Neighbours.ContainsKey(Tile.Side.Right) ? bottom.Neighbours[Tile.Side.Right] : null;
                // Fewer than four direct neighbour entries fails at once, before any diagonal is
                // checked.
                if (count < 4) return false;

                // Each of the four blocks returns false when either the row tile or its diagonal
                // is missing. Reaching the end means all four diagonals were added to the count.
                if (top != null)
                    if (topLeft != null)
                        count++;
                    else
                        return false;
                else
                    return false;


                if (top != null)
                    if (topRight != null)
                        count++;
                    else
                        return false;
                else
                    return false;

                if (bottom != null)
                    if (bottomLeft != null)
                        count++;
                    else
                        return false;
                else
                    return false;
                
                
                if (bottom != null)
                    if (bottomRight != null)
                        count++;
                    else
                        return false;
                else
                    return false;
                
                // With four direct entries and four diagonals, the count is 4 + 4 = 8, and the
                // monastery is complete.
                return count == 8;
            }
        }

        public int NeighboursCount
        { 
            get
            {
                var neighbours = tile.Neighbours;
                // The count starts from the direct neighbour entries, and found diagonals are
                // added to it without returning early. For example, with top and left present and
                // top having a left link, the count is 2 + 1 = 3.
                var count = neighbours.Count;
                var top = neighbours.ContainsKey(Tile.Side.Top) ? tile.Neighbours[Tile.Side.Top] : null;
                var topLeft = top != null && top.Neighbours.ContainsKey(Tile.Side.Left) ? top.Neighbours[Tile.Side.Left] : null;
                var topRight = top != null && top.Neighbours.ContainsKey(Tile.Side.Right) ? top.Neighbours[Tile.Side.Right] : null;
                var bottom = neighbours.ContainsKey(Tile.Side.Bottom) ? tile.Neighbours[Tile.Side.Bottom] : null;
                var bottomLeft = bottom != null && bottom.Neighbours.ContainsKey(Tile.Side.Left) ? bottom.Neighbours[Tile.Side.Left] : null;
                var bottomRight = bottom != null && bottom.Neighbours.ContainsKey(Tile.Side.Right) ? bottom.Neighbours[Tile.Side.Right] : null;

                // When top is missing, both upper diagonals are skipped, because they can only be
                // reached through it.
                if (top != null)
                {
                    if (topLeft != null)
                    {
                        count++;
                    }
                    if (topRight != null)
                    {
                        count++;
                    }
                }

                if (bottom != null)
                {
                    if (bottomLeft != null)
                    {
                        count++;
                    }
                    if (bottomRight != null)
                    {
                        count++;       
                    }
                }
                return count;
            }
        }

        public override void InitInstance(Tile tile)
        {
            // The base setup runs first, before this vertex creates its graph.
            base.InitInstance(tile);
            Graph = new Graph(this);
            // The new graph is registered on the board so the board can track it together with the
            // other graphs.
            Managers.GameManager.Current.board.Graphs.Add(Graph);
        }
    }
}
