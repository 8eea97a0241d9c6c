/*
 * Plays local games through the UI and the board to pin down the rules. It covers setup of two to
 * five players, drawing, turning, placing or tossing tiles, placing meeples, scoring cities,
 * roads, monasteries and meadows, the end of the game, and the graph debug tools. Every test but
 * the first starts with StartLocalGame. Each test then either clicks and drags through Run, as a
 * player would, or puts tiles and meeples straight onto GameBoard to build a scoring case.
 * Assertions read state back through GameManager.Current, GameBoard, named scene objects and the
 * log.
 */
using System;
using System.Linq;
using Gameplay;
using Managers;
using UnityEngine;
using Xunit;
using static Support;

public class GameplayTests
{
    /// <summary>
    /// A property, so each use reads GameManager.Current at that moment rather than a value fixed
    /// once.
    /// </summary>
    static GameManager Manager => GameManager.Current;

    [Fact]
    public void SetupTakesTwoToFivePlayersWithNamesAndColours()
    {
        Game.Start();
        Run("click Slot 0");
        // Less is hidden at the starting count, and three More clicks reach 5, after which More is
        // hidden too, so the count runs from 2 to 5.
        Assert.Null(Host.Find("Less"));
        Run("click More", "click More", "click More");
        Assert.Equal("5", Text("Player count"));
        Assert.Null(Host.Find("More"));
        Run("click Less", "click Less", "click Less");
        Assert.Null(Host.Find("Less"));
        // Back at two players, slot 2 exists but slot 3 does not, so the shown slots follow the
        // count.
        Assert.NotNull(Host.Find("Player slot 2"));
        Assert.Null(Host.Find("Player slot 3"));
        // More brings the count to three; the second name is left blank and shows up below as
        // "Player 1".
        Run("click More", "type Name 1 Ann", "type Name 3 Cid", "click Start");

        Assert.Equal(new[] { "Ann", "Player 1", "Cid" }, Manager.Players.Select(p => p.Name));
        // The second player's colour swatch takes the second entry of DefaultColors.
        Assert.Equal(Manager.DefaultColors[1], Host.Find("Player 1/Color").GetComponent<UnityEngine.UI.Image>().color);
        // Each player begins with 8 meeples and no points.
        Assert.Equal("8", Text("Cid/Meeples left"));
        Assert.Equal("0", Text("Cid/Score"));
        Assert.Null(Host.Find("Setup"));
        // Closing setup starts the first turn, which is logged for the first player.
        Assert.Equal("Ann's turn", LatestLog);
    }

    [Fact]
    public void DrawnTileIsDraggedTurnedAndPlacedOrTossed()
    {
        StartLocalGame("Ann", "Bob");
        Run("click Draw tile");
        Assert.NotEmpty(GameBoard.highlightedTiles);
        // Every highlighted spot is one where the drawn tile may go.
        Assert.All(GameBoard.highlightedTiles, h => Assert.True(GameBoard.currentTile.CheckPlacementAt(h.transform.position)));

        // (5, 5) touches no placed tile, so Place tile is refused with a log line and the game
        // stays in PlaceTile.
        Run($"drag {GameBoard.currentTileObject.name} 5 5");
        Assert.Equal(new Vector3(5, 5), GameBoard.currentTile.transform.position);
        Run("click Place tile");
        Assert.Equal("Cannot be placed!", LatestLog);
        Assert.Equal(GameManager.State.PlaceTile, Manager.CurrentState);

        // Tossing clears the highlights and hands the turn to Bob without any placement.
        Run("click Toss");
        Assert.Empty(GameBoard.highlightedTiles);
        Assert.True(Logged("Ann tossed the tile"));
        Assert.Equal("Bob", Manager.CurrentPlayer.Name);

        // Placing moves on to the meeple stage rather than to the next player.
        var tile = PlaceDrawnTile();
        Assert.True(tile.Placed);
        Assert.Equal("Bob placed the tile", LatestLog);
        Assert.Equal(GameManager.State.DrawMeeple, Manager.CurrentState);
    }

    [Fact]
    public void OnlyTheRightSidesFitBesideTheStartTile()
    {
        StartLocalGame("Ann", "Bob");
        // Tile 20 is built from its prefab directly rather than drawn from the deck.
        var straightRoad = UnityEngine.Object.Instantiate((GameObject)Resources.Load("Prefabs/20")).GetComponent<Tile>();
        straightRoad.InitInstance(20);
        // Of the spots beside the start tile at the origin, the one above is refused while right
        // and below are accepted.
        Assert.False(straightRoad.CheckPlacementAt(new Vector3(0, 1)));
        Assert.True(straightRoad.CheckPlacementAt(new Vector3(1, 0)));
        Assert.True(straightRoad.CheckPlacementAt(new Vector3(0, -1)));

        // CheckPlacementAt accepted (1, 0). Yet when the tile is moved there in its present
        // orientation, it does not fit until it is turned once.
        straightRoad.transform.position = new Vector3(1, 0);
        Assert.False(straightRoad.CheckPlacement());
        straightRoad.Rotate();
        Assert.True(straightRoad.CheckPlacement());
        // After that turn the road leaves by the left side, the one facing the start tile.
        Assert.Equal(AreaType.Road, straightRoad.vertices[Tile.Side.Left].Type);
    }

    [Fact]
    public void DrawRedrawsUntilATileFits()
    {
        StartLocalGame("Ann", "Bob");
        // Only the spot above the start tile's city is open: a tile without a city cannot go there.
        GameBoard.nextPositions.Clear();
        GameBoard.nextPositions.Add(new Vector3(0, 1));
        // Tile 20 cannot go at (0, 1), as the previous test showed. So a single highlight, and a
        // current tile that fits there, mean another tile took its place.
        GameBoard.SpawnTile(20, new Vector2(0, 0));
        Assert.Single(GameBoard.highlightedTiles);
        Assert.True(GameBoard.currentTile.CheckPlacementAt(new Vector3(0, 1)));
        Assert.Contains(GameBoard.currentTile.Vertices, v => v.Type == AreaType.Field);
    }

    [Fact]
    public void DrawWithNoFittingTileLeftKeepsTheTileToBeTossed()
    {
        StartLocalGame("Ann", "Bob");
        GameBoard.nextPositions.Clear();
        GameBoard.nextPositions.Add(new Vector3(0, 1));
        // Only tiles 20 and 21 are left and neither fits at (0, 1). The draw is expected to end
        // with nothing highlighted and one card still in the deck, and Toss then passes the turn
        // as usual.
        DeckOf(20, 21);
        Run("click Draw tile");
        Assert.Empty(GameBoard.highlightedTiles);
        Assert.Equal(1, GameBoard.Deck.CardsLeft);
        Run("click Toss");
        Assert.Equal("Bob", Manager.CurrentPlayer.Name);
    }

    [Fact]
    public void MeepleIsDrawnDraggedAndPlacedOnAFreeArea()
    {
        StartLocalGame("Ann", "Bob");
        // Two copies of tile 20, so the drawn tile is known in advance.
        DeckOf(20, 20);
        var tile = PlaceDrawnTile();
        Run("click Draw meeple");
        var meeple = GameBoard.currentMeeple;
        Assert.Equal(Manager.Players[0].Color, meeple.GetComponent<SpriteRenderer>().color);
        // The new meeple starts on one of the placed tile's vertex positions.
        Assert.Contains(tile.Vertices, v => v.transform.position == meeple.transform.position);

        var area = tile.vertices[Tile.Side.TopLeft];
        var p = area.transform.position;
        // Dropped just right of the top-left area, the meeple is expected to snap to it, and the
        // type panel names that area. The invariant format keeps a dot as the decimal point in any
        // culture.
        Run(FormattableString.Invariant($"drag Meeple(Clone) {p.x + 0.01f} {p.y}"));
        Assert.Equal(area.Type.ToString(), Text("Vertex type/Vertex type text"));

        Run("click Place meeple");
        Assert.True(meeple.IsPlaced);
        Assert.Same(area, meeple.Vertex);
        Assert.True(Logged($"Ann placed a seed on {area.Type}"));
        // One meeple is spent, so 8 falls to 7, and placing it ends Ann's turn.
        Assert.Equal("7", Text("Ann/Meeples left"));
        Assert.Equal("Bob", Manager.CurrentPlayer.Name);
        Assert.NotNull(Host.Find("Draw stage"));
        Assert.Null(Host.Find("Meeple place stage"));
    }

    [Fact]
    public void MeepleOnATakenAreaStays()
    {
        StartLocalGame("Ann", "Bob");
        var start = GameBoard.tileObjects[0].GetComponent<Tile>();
        // Bob's meeple goes on the start tile's right side first.
        PutMeeple(1, start, Tile.Side.Right);
        var road = Put(20, 1, 0, 1);
        // The road tile was put on the board rather than drawn, so it is made the current tile by
        // hand before a meeple is spawned on it.
        GameBoard.currentTile = road;
        GameBoard.currentTileObject = road.gameObject;
        // Ann's meeple is aimed at the road's left side, which meets the start tile's right area
        // that Bob already holds.
        GameBoard.SpawnMeeple((int)Manager.Players[0].ID, road, road.vertices[Tile.Side.Left].transform.position);

        Assert.False(GameBoard.PlaceMeeple());
        Assert.Equal("Cannot be placed", LatestLog);
        Assert.True(Logged("This territory is already taken"));
        Assert.False(GameBoard.currentMeeple.IsPlaced);
        // The refused meeple is not charged: Ann still has all 8.
        Assert.Equal(8, Manager.Players[0].MeeplesLeft);
    }

    [Fact]
    public void CancelAndSkipEndTheTurnWithoutAMeeple()
    {
        StartLocalGame("Ann", "Bob");
        PlaceDrawnTile();
        // Cancel removes the drawn meeple and ends the turn; Skip below ends it without drawing
        // one.
        Run("click Draw meeple", "click Cancel");
        Assert.Null(Host.Find("Meeple(Clone)"));
        Assert.Equal("Bob", Manager.CurrentPlayer.Name);
        Assert.Equal(GameManager.State.DrawTile, Manager.CurrentState);

        PlaceDrawnTile();
        Run("click Skip");
        Assert.Equal("Ann", Manager.CurrentPlayer.Name);
        // Neither path spends a meeple.
        Assert.All(Manager.Players, p => Assert.Equal(8, p.MeeplesLeft));
    }

    [Fact]
    public void PlayerWithoutMeeplesPassesTheMeepleStage()
    {
        StartLocalGame("Ann", "Bob");
        // All 8 meeples are spent first. So once her tile is placed, the meeple stage is passed
        // and Bob's draw begins.
        for (int i = 0; i < 8; i++) Manager.Players[0].TakeMeeple();
        PlaceDrawnTile();
        Assert.Equal("Bob", Manager.CurrentPlayer.Name);
        Assert.Equal(GameManager.State.DrawTile, Manager.CurrentState);
    }

    [Fact]
    public void CityJoiningTwoClaimsScoresTwicePerTileAndShieldForEachTiedPlayer()
    {
        StartLocalGame("Ann", "Bob");
        var start = GameBoard.tileObjects[0].GetComponent<Tile>();
        // Ann claims the start tile's city and Bob the city on the tile two rows up. The two
        // claims stay in separate graphs until the tile at (0, 1) joins them.
        PutMeeple(0, start, Tile.Side.Top);
        var cap = Put(15, 0, 2, 2);
        PutMeeple(1, cap, Tile.Side.Bottom);
        int graphs = GameBoard.Graphs.Count;

        var bridge = Put(12, 0, 1, 1);
        Assert.Same(start.vertices[Tile.Side.Top].Graph, cap.vertices[Tile.Side.Bottom].Graph);
        Assert.Same(start.vertices[Tile.Side.Top].Graph, bridge.vertices[Tile.Side.Top].Graph);
        // The bridge's city joins the two claims into one graph; its two meadows start their own.
        Assert.Equal(graphs + 1, GameBoard.Graphs.Count);

        GameBoard.Score();
        // One meeple each is a tie, so both players get the whole city's 8 points.
        Assert.Equal(new[] { 8, 8 }, Manager.Players.Select(p => p.Score));
        // Scoring returns both meeples: each player had 7 after placing and is back at 8.
        Assert.Equal(new[] { 8, 8 }, Manager.Players.Select(p => p.MeeplesLeft));
        Assert.Equal("Field completed!", LatestLog);
    }

    [Fact]
    public void CompletedRoadScoresOnePerTile()
    {
        StartLocalGame("Ann", "Bob");
        var start = GameBoard.tileObjects[0].GetComponent<Tile>();
        PutMeeple(0, start, Tile.Side.Left);
        Put(22, 1, 0);
        // With only the start tile and one road tile to its right, the road is still open and
        // scores nothing.
        GameBoard.Score();
        Assert.Equal(0, Manager.Players[0].Score);
        Put(22, -1, 0);
        GameBoard.Score();
        // The tile on the left closes the road: three tiles at one point each give Ann 3.
        Assert.Equal(3, Manager.Players[0].Score);
    }

    [Fact]
    public void SurroundedMonasteryScoresNine()
    {
        StartLocalGame("Ann", "Bob");
        var monastery = Put(0, 5, 5);
        PutMeeple(1, monastery, Tile.Side.Center);
        // These are seven of the eight neighbours of (5, 5); (6, 4) is not among them.
        foreach (var (x, y) in new[] { (5, 6), (4, 6), (6, 6), (4, 5), (6, 5), (5, 4), (4, 4) }) Put(0, x, y);
        GameBoard.Score();
        Assert.Equal(0, Manager.Players[1].Score);
        Put(0, 6, 4);
        GameBoard.Score();
        // With all eight neighbours placed, the monastery scores its own tile plus eight, 9 for
        // Bob.
        Assert.Equal(9, Manager.Players[1].Score);
    }

    [Fact]
    public void EndGameScoresIncompleteCityMonasteryByNeighboursAndMeadowByCompletedCities()
    {
        StartLocalGame("Ann", "Bob", "Cid");
        var start = GameBoard.tileObjects[0].GetComponent<Tile>();
        Put(15, 0, 1, 2);
        // Ann's meeple sits on the start tile's top-left area, beside the city that the tile at
        // (0, 1) closes.
        PutMeeple(0, start, Tile.Side.TopLeft);
        var monastery = Put(0, 5, 5);
        PutMeeple(1, monastery, Tile.Side.Center);
        Put(0, 5, 6);
        Put(0, 4, 6);
        Put(0, 4, 5);
        var city = Put(15, -5, -5);
        PutMeeple(2, city, Tile.Side.Top);

        GameBoard.ScoreEndGame();
        // Bob's monastery has three neighbours, so 1 + 3 = 4. Cid's lone unfinished city tile
        // gives 1. Ann's 3 comes from her meadow and the one completed city beside it.
        Assert.Equal(new[] { 3, 4, 1 }, Manager.Players.Select(p => p.Score));
    }

    [Fact]
    public void EmptyDeckEndsTheGameWithFinalScores()
    {
        StartLocalGame("Ann", "Bob");
        DeckOf(20);
        // With a one-tile deck, placing that tile and skipping the meeple empties the deck and
        // ends the game. The last log line is the final score of the last player listed.
        PlaceDrawnTile();
        Run("click Skip");
        Assert.Null(Host.Find("Draw stage"));
        Assert.Equal("Bob: 0", LatestLog);
        Assert.True(Logged("Game over! Final scores:"));
    }

    [Fact]
    public void GraphDebugAndLogEntriesThatFadeOut()
    {
        StartLocalGame("Ann", "Bob");
        var start = GameBoard.tileObjects[0].GetComponent<Tile>();
        // Show graphs switches on each vertex object of the start tile, and Hide graphs switches
        // them off again.
        Run("click Show graphs");
        Assert.All(start.Vertices, v => Assert.True(v.gameObject.activeSelf));
        Run("click Field 0");
        // The label shows the ID of the graph that the start tile's top area belongs to.
        Assert.Equal(start.vertices[Tile.Side.Top].Graph.ID.ToString(), Text("Field 0/Label"));
        Run("click Hide graphs");
        Assert.All(start.Vertices, v => Assert.False(v.gameObject.activeSelf));
        Run("click Print graphs");
        Assert.StartsWith("Graph ", LatestLog);
        // After printing, the log holds one entry per graph plus one more.
        Assert.Equal(GameBoard.Graphs.Count + 1, Host.Find("Log content").transform.childCount);

        // After 5.3 seconds every entry has faded out and been removed.
        Run("wait 5.3");
        Assert.Equal(0, Host.Find("Log content").transform.childCount);
    }
}
