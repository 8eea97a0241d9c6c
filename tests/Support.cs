using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Gameplay;
using Managers;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// Starts the program as its users meet it and gives the tests its commands.
public static class Support
{
    public static void Run(params string[] commands)
    {
        foreach (var c in commands) Game.Run(c);
    }

    public static string Text(string path) => Host.Find(path)?.GetComponent<TMPro.TextMeshProUGUI>()?.text;

    public static string LatestLog => Text("Log content/Log entry(Clone)");

    /// The lines the in-game log shows, newest first.
    public static List<string> LogLines
    {
        get
        {
            var log = Host.Find("Log content").transform;
            return Enumerable.Range(0, log.childCount).Select(i => log.GetChild(i).GetComponent<TMPro.TextMeshProUGUI>().text).ToList();
        }
    }

    public static bool Logged(string line) => LogLines.Contains(line);

    public static Board GameBoard => GameManager.Current.board;

    /// From the start to a local game of the given players, blank names left blank.
    public static void StartLocalGame(params string[] names)
    {
        Game.Start();
        Run("click Slot 0");
        for (int i = 2; i < names.Length; i++) Run("click More");
        for (int i = 0; i < names.Length; i++) Run($"type Name {i + 1} {names[i]}");
        Run("click Start");
    }

    /// Leaves only these tiles in the deck.
    public static void DeckOf(params int[] types)
    {
        var deck = GameBoard.Deck;
        while (!deck.IsEmpty) deck.GetTile(deck.GetTileIdx());
        foreach (var t in types) deck.ReturnTile(t);
    }

    /// Draws a tile and places it, by drag and rotation, on the first highlighted position.
    public static Tile PlaceDrawnTile()
    {
        Run("click Draw tile");
        var target = GameBoard.highlightedTiles[0].transform.position;
        Run(string.Format(CultureInfo.InvariantCulture, "drag {0} {1} {2}", GameBoard.currentTileObject.name, target.x, target.y));
        for (int i = 0; i < 4 && !GameBoard.currentTile.CheckPlacement(); i++) Run("click Rotate");
        Run("click Place tile");
        return GameBoard.currentTile;
    }

    /// Lays a tile of the given type on the board, turned clockwise the given times.
    public static Tile Put(int type, float x, float y, int turns = 0)
    {
        var obj = Object.Instantiate((GameObject)Resources.Load("Prefabs/" + type), new Vector3(x, y), Quaternion.identity, GameBoard.transform);
        var tile = obj.GetComponent<Tile>();
        tile.InitInstance(type);
        for (int i = 0; i < turns; i++) tile.Rotate();
        tile.Place();
        return tile;
    }

    /// Puts a meeple of the player on the tile's area at that side.
    public static Meeple PutMeeple(int player, Tile tile, Tile.Side side)
    {
        var meeple = Object.Instantiate(GameBoard.meeplePrefab, tile.vertices[side].transform.position, Quaternion.identity, GameBoard.transform).GetComponent<Meeple>();
        meeple.InitInstance(GameManager.Current.Players[player], tile);
        meeple.Place();
        return meeple;
    }
}
