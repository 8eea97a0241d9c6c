/*
 * Labels one lobby entry with its name and player count, e.g. "Room (2/4)", and raises the static
 * LobbySelected with that lobby when its button is clicked.
 */
using System;
using TMPro;
using Unity.Services.Lobbies.Models;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One listed lobby; clicking it selects it.
/// </summary>
public class LobbyUI : MonoBehaviour
{
    public static event Action<Lobby> LobbySelected;

    public TextMeshProUGUI nameText;

    public void Initialize(Lobby lobby)
    {
        name = lobby.Name;
        nameText.text = $"{lobby.Name} ({lobby.Players.Count}/{lobby.MaxPlayers})";
        GetComponent<Button>().onClick.AddListener(() => LobbySelected?.Invoke(lobby));
    }
}
