/*
 * Drives one CardDeck through draws and returns. Taking tile 19 leaves 70 cards and returning it
 * gives 71. Draining the deck tile by tile must then hit a fixed count for each tile index.
 */
using System.Collections.Generic;
using Gameplay;
using Xunit;

public class DeckTests
{
    [Fact]
    public void DeckLeavesSeventyCardsBesideTheStartTileAndTakesBackReturnedOnes()
    {
        CardDeck.Initialize();
        var deck = new CardDeck();
        var tile = deck.GetTile(19);
        Assert.Equal("19", tile.name);
        Assert.Equal(70, deck.CardsLeft);
        deck.ReturnTile(19);
        Assert.Equal(71, deck.CardsLeft);

        var counts = new Dictionary<int, int>();
        while (!deck.IsEmpty)
        {
            int type = deck.GetTileIdx();
            deck.GetTile(type);
            counts[type] = counts.GetValueOrDefault(type) + 1;
        }
        // The 24 counts add up to 71, the deck size once tile 19 is back.
        int[] expected = { 4, 2, 1, 3, 1, 1, 2, 3, 2, 3, 2, 1, 2, 2, 3, 5, 3, 3, 3, 3, 8, 9, 4, 1 };
        for (int i = 0; i < expected.Length; i++) Assert.Equal(expected[i], counts[i]);
    }
}
