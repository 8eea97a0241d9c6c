using System;
using TMPro;
using UnityEngine;

/// <summary>
/// Lists the open lobbies; a lobby is joined by selecting it or by its code.
/// </summary>
public class GlobalLobbiesUI : MonoBehaviour
{
    public static event Action<string> JoinLobby;

    public Transform lobbyList;
    public LobbyUI lobbyUIPrefab;
    public TMP_InputField codeInput;
    public TextMeshProUGUI statusText;

    private void OnEnable()
    {
        Refresh();
    }

    public async void Refresh()
    {
        var lobbies = await LobbyManager.GatherLobbies();
        // Null while the query limiter cools down: the shown list stays.
        if (lobbies == null) return;

        for (int i = 0; i < lobbyList.childCount; i++)
            Destroy(lobbyList.GetChild(i).gameObject);
        foreach (var lobby in lobbies)
            Instantiate(lobbyUIPrefab.gameObject, lobbyList).GetComponent<LobbyUI>().Initialize(lobby);

        statusText.text = lobbies.Count == 0 ? "No lobbies" : "";
    }

    public void JoinByCode()
    {
        JoinLobby?.Invoke(codeInput.text);
    }

    public void JoinFailed()
    {
        statusText.text = "Could not join the lobby";
    }
}
