using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Gameplay {
    public class CardDeck {
        /// <summary>
        /// Total number of unique card types
        /// </summary>
        private static int cardsTypeCount = 24;

        /// <summary>
        /// Total number of cards in deck
        /// </summary>
        private static int cardsTotal = 70;
    
        private static readonly GameObject[] TilePrefabs = new GameObject[cardsTypeCount];
        private static readonly Dictionary<int, int> Deck = new();

        private readonly List<int> fullDeck = new(cardsTotal);

        /// <summary>
        /// Copies the static Deck counts, so Initialize must have run first or the new deck starts
        /// empty.
        /// </summary>
        public CardDeck() {
            fullDeck.Clear();
            foreach ((int tileId, int count) in Deck) {
                for (int i = 0; i < count; i++)
                    fullDeck.Add(tileId);
            }
        }

        public bool IsEmpty => fullDeck.Count == 0;
        public int CardsLeft => fullDeck.Count;

        /// <summary>
        /// Prefabs are preloaded from "resources/prefabs". Loaded files must be named in sequence of natural numbers
        /// </summary>
        public static void Initialize() {
            // Clearing first lets Initialize run again without Dictionary.Add throwing on
            // duplicate keys.
            Deck.Clear();
            // Key is the card type (the prefab file name), value is how many copies go into each
            // new deck.
            Deck.Add(0, 4);
            Deck.Add(1, 2);
            Deck.Add(2, 1);
            Deck.Add(3, 3);
            Deck.Add(4, 1);
            Deck.Add(5, 1);
            Deck.Add(6, 2);
            Deck.Add(7, 3);
            Deck.Add(8, 2);
            Deck.Add(9, 3);
            Deck.Add(10, 2);
            Deck.Add(11, 1);
            Deck.Add(12, 2);
            Deck.Add(13, 2);
            Deck.Add(14, 3);
            Deck.Add(15, 5);
            Deck.Add(16, 3);
            Deck.Add(17, 3);
            Deck.Add(18, 3);
            Deck.Add(19, 3);
            Deck.Add(20, 8);
            Deck.Add(21, 9);
            Deck.Add(22, 4);
            Deck.Add(23, 1);

            // Prefab i is loaded from a file named i, so types run 0 to cardsTypeCount-1 with no
            // gaps.
            for (int i = 0; i < cardsTypeCount; i++) {
                TilePrefabs[i] = Resources.Load("Prefabs\\" + i) as GameObject;
            }
        }

        /// <summary>
        /// Fisher-Yates shuffle
        /// </summary>
        public void Shuffle() {
            System.Random rng = new();
            int n = fullDeck.Count;
            while (n > 1) {
                n--;
                // k is drawn from 0..n inclusive, so a card may stay in place; e.g. n = 3 gives k
                // in 0..3.
                int k = rng.Next(n + 1);
                (fullDeck[k], fullDeck[n]) = (fullDeck[n], fullDeck[k]);
            }
        }

        /// <summary>
        /// Used for starting tile, for which object type is needed
        /// </summary>
        /// <returns>Prefab object instance</returns>
        public GameObject GetTileObj() {
            // Unity's int Random.Range excludes the max, so rand is a valid index; on an empty
            // deck ElementAt throws.
            int rand = Random.Range(0, fullDeck.Count);
            int cardType = fullDeck.ElementAt(rand);
            fullDeck.RemoveAt(rand);

            return TilePrefabs[cardType];
        }

        /// <summary>
        /// Only peeks at a random card type; the card stays in the deck until GetTile removes it.
        /// </summary>
        public int GetTileIdx() {
            int rand = Random.Range(0, fullDeck.Count);
            return fullDeck.ElementAt(rand);
        }

        public GameObject GetTile(int tileNum) {
            fullDeck.Remove(tileNum);
            return TilePrefabs[tileNum];
        }

        public void ReturnTile(int tileNum) {
            fullDeck.Add(tileNum);
        }

        /// <summary>
        /// Whether the deck holds a card of a type not among the given ones
        /// </summary>
        public bool HoldsOtherThan(ICollection<int> tileNums) {
            return fullDeck.Any(tileNum => !tileNums.Contains(tileNum));
        }
    }
}
