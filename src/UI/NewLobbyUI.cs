using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The create screen: name, size, privacy and game type of a new lobby.
/// </summary>
public class NewLobbyUI : MonoBehaviour
{
    public static event Action<LobbyData> LobbyCreated;

    public TMP_InputField nameInput;
    public TMP_InputField sizeInput;
    public Toggle privateToggle;
    public Toggle colorToggle;

    public void Create()
    {
        int.TryParse(sizeInput.text, out int size);
        LobbyCreated?.Invoke(new LobbyData
        {
            Name = nameInput.text,
            MaxPlayers = size,
            IsPrivate = privateToggle.isOn,
            Type = colorToggle.isOn ? GameType.Color : GameType.Regular
        });
    }
}
