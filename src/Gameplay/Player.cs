/*
 * Tracks one player's identity, color, score and meeples in hand, starting from 8 meeples and an
 * ID taken from a shared counter that begins at 100. Each change to score or meeple count
 * refreshes the PlayerUI given to the constructor; TakeMeeple does nothing at zero, while
 * ReturnMeeple has no upper cap.
 */
using Managers;
using UnityEngine;

namespace Gameplay {
    public class Player {
        public ulong ID;
        
        public Color Color { get; }
        public string Name { get; }
        public int Score { get; private set; }
        public int MeeplesLeft { get; private set; }
        public bool HasMeeples => MeeplesLeft > 0;
        private const int meeplesAmount = 8;
        public static ulong idGen = 100; 

        public readonly PlayerUI PlayerUI;

        public Player(string name, Color color, PlayerUI playerUI) {
            ID = idGen;
            idGen++;
            MeeplesLeft = meeplesAmount;
            Name = name;
            Color = color;
            PlayerUI = playerUI;
            PlayerUI.Initialize(this);
        }

        public void TakeMeeple() {
            if (MeeplesLeft <= 0) return;
            MeeplesLeft--;
            PlayerUI.UpdateUI();
        }

        public void ReturnMeeple() {
            MeeplesLeft++;
            PlayerUI.UpdateUI();
        }

        public void AddPoints(int score) {
            Score += score;
            PlayerUI.UpdateUI();
        }
    }
}
