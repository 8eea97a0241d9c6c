/*
 * Waits until the local player is initialized, then shows that player's display name and keeps the
 * label current through the name's onChanged callback.
 */
using TMPro;
using UnityEngine;

/// <summary>
/// The online panel; shows the signed-in player's name.
/// </summary>
public class OnlineOptionsUI : MonoBehaviour
{
    public TextMeshProUGUI playerNameText;

    private async void Start()
    {
        LocalPlayer localPlayer = await LobbyHelper.Instance.AwaitLocalUserInitialization();
        ShowName(localPlayer.DisplayName.Value);
        localPlayer.DisplayName.onChanged += ShowName;
    }

    private void ShowName(string playerName)
    {
        playerNameText.text = playerName;
        Debug.Log("Player name: " + playerName);
    }
}
