/*
 * Lobby screen for a local game: the less and more buttons move the player count between 2 and 5,
 * and UpdatePlayers shows one name row per player. StartGame collects the names, passes them to
 * GameManager.Current.StartGameLocal, then destroys this lobby.
 */
using Managers;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;
using Sirenix.Utilities;

public class CreatePlayersUI : MonoBehaviour
{
    [SerializeField] private int playerCount = 2;
    public Button lessButton;
    public Button moreButton;
    public TextMeshProUGUI playersCountText;
    public List<WaitingPlayerUI> playerNames;

    private void Start()
    {
        playersCountText.text = playerCount.ToString();
        // The starting count of 2 is already the minimum, so the less button starts hidden.
        lessButton.gameObject.SetActive(false);

        // Indexes exactly five rows and five default colors, so both lists need at least five
        // entries.
        for (int i = 0; i < 5; i++)
        {
            var uiElement = playerNames[i];

            uiElement.colorIcon.color = GameManager.Current.DefaultColors[i];
            uiElement.gameObject.SetActive(false);
        }

        UpdatePlayers();
    }

    public void IncreasePlayerCount()
    {
        playerCount++;

        playersCountText.text = playerCount.ToString();

        // Hiding the button at 5 stops the count from passing the five rows.
        if (playerCount >= 5)
        {
            moreButton.gameObject.SetActive(false);
        }

        lessButton.gameObject.SetActive(true);

        UpdatePlayers();
    }

    public void DecreasePlayerCount()
    {
        playerCount--;

        playersCountText.text = playerCount.ToString();

        if (playerCount <= 2)
        {
            lessButton.gameObject.SetActive(false);
        }

        moreButton.gameObject.SetActive(true);

        UpdatePlayers();
    }

    public void StartGame()
    {
        List<string> names = new List<string>();

        for (int i = 0; i < playerCount; i++)
        {
            TMP_InputField nameInput = playerNames[i].nameInput;

            if (nameInput.text.IsNullOrWhitespace())
            {
                // Fallback names are zero-based: an empty second row becomes "Player 1".
                names.Add("Player " + i.ToString());
            }
            else
            {
                names.Add(nameInput.text);
            }
        }

        GameManager.Current.StartGameLocal(playerCount, names);

        Destroy(gameObject);
    }

    /// <summary>
    /// Hides every row, then shows the first playerCount, e.g. rows 0–2 for a count of 3.
    /// </summary>
    private void UpdatePlayers()
    {
        foreach (var uiElement in playerNames)
        {
            uiElement.gameObject.SetActive(false);
        }

        for (int i = 0; i < playerCount; i++)
        {
            playerNames[i].gameObject.SetActive(true);
        }
    }
}
