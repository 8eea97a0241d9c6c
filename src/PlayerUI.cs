/*
 * Shows one player's name, colour, score and meeples left. Initialize must run first because
 * UpdateUI reads the stored player, and UpdateUI refreshes only score and meeples, so it has to be
 * called again after either of them changes.
 */
using Gameplay;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One player's row: name, colour, score and meeples left.
/// </summary>
public class PlayerUI : MonoBehaviour
{
    public Image colorIcon;
    public TextMeshProUGUI nameText;
    public TextMeshProUGUI scoreText;
    public TextMeshProUGUI meeplesText;

    private Player player;

    public void Initialize(Player player)
    {
        this.player = player;
        // Renames the GameObject after the player, so the paths Game.Screen prints show the
        // player's name.
        name = player.Name;
        nameText.text = player.Name;
        colorIcon.color = player.Color;
        UpdateUI();
    }

    public void UpdateUI()
    {
        scoreText.text = player.Score.ToString();
        meeplesText.text = player.MeeplesLeft.ToString();
    }
}
