/*
 * Each time the invite screen is activated, it rebuilds one button per friend. Clicking a button
 * sends the current lobby's join code and the sender's display name to that friend as an Invite
 * message through the friends service. Join only raises the static JoinLobby event with the typed
 * code; whatever joins the lobby subscribes to it.
 */
using System;
using TMPro;
using Unity.Services.Friends;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Invites friends to the current lobby, or joins a lobby by the code a friend gave.
/// </summary>
public class InviteUI : MonoBehaviour
{
    public static event Action<string> JoinLobby;

    public Transform friendsList;
    public Button inviteButtonPrefab;
    public TMP_InputField codeInput;

    private void OnEnable()
    {
        // Clears the buttons from the last opening so friends are not listed twice.
        for (int i = 0; i < friendsList.childCount; i++)
            Destroy(friendsList.GetChild(i).gameObject);

        foreach (var friend in RelationshipManager.GetFriends())
        {
            var button = Instantiate(inviteButtonPrefab.gameObject, friendsList).GetComponent<Button>();
            // Falls back to the friend's id when the profile has no name.
            button.name = "Invite " + (friend.Profile.Name ?? friend.Id);
            button.GetComponentInChildren<TextMeshProUGUI>().text = button.name;
            button.onClick.AddListener(() => SendInvite(friend.Id));
        }
    }

    private async void SendInvite(string memberId)
    {
        var lobby = LobbyManager.CurrentLobby;
        // The sender is found among the lobby players by the signed-in player id, and its
        // "DisplayName" data becomes the invite's PlayerName.
        var host = lobby.Players.Find(p => p.Id == Authentication.PlayerId);
        var invite = new Invite { PlayerName = host.Data["DisplayName"].Value, Code = lobby.LobbyCode };
        await FriendsService.Instance.MessageAsync(memberId, invite);
        Debug.Log($"Invite sent to {memberId}");
    }

    public void Join()
    {
        JoinLobby?.Invoke(codeInput.text);
    }
}
