/*
 * Shows the current lobby's name, code and players, and shows the Next button only to the player
 * whose id is the lobby's host id. It redraws on every LobbyManager refresh and stays subscribed
 * from Awake to OnDestroy, so it also redraws while hidden. Next and Back only raise events, and
 * Back also hides the panel.
 */
using System;
using System.Linq;
using TMPro;
using Unity.Services.Lobbies.Models;
using UnityEngine;

/// <summary>
/// The joined lobby: its name, code and players; Next (host only) starts the game, Back leaves.
/// </summary>
public class WaitingRoomUI : MonoBehaviour
{
    public event Action NextClicked;
    public event Action BackClicked;

    public TextMeshProUGUI lobbyNameText;
    public TextMeshProUGUI lobbyCodeText;
    public TextMeshProUGUI playersText;
    public GameObject nextButton;

    private void Awake()
    {
        LobbyManager.CurrentLobbyRefreshed += Refresh;
    }

    private void OnDestroy()
    {
        LobbyManager.CurrentLobbyRefreshed -= Refresh;
    }

    private void Refresh(Lobby lobby, bool isHost)
    {
        Initialize(lobby);
    }

    public void Initialize(Lobby lobby)
    {
        lobbyNameText.text = lobby.Name;
        lobbyCodeText.text = lobby.LobbyCode;
        // A player without a DisplayName entry is listed by id; for example, if only the first of
        // two players has a name, the line is that name, a comma, then the second player's id.
        playersText.text = string.Join(", ", lobby.Players.Select(p => p.Data.TryGetValue("DisplayName", out var d) ? d.Value : p.Id));
        nextButton.SetActive(lobby.HostId == Authentication.PlayerId);
    }

    public void Next()
    {
        NextClicked?.Invoke();
    }

    public void Back()
    {
        BackClicked?.Invoke();
        gameObject.SetActive(false);
    }
}
