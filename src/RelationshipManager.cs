/*
 * Keeps three on-screen lists in step with the Friends service: friends, incoming friend requests
 * and blocked players. Each list is rebuilt by clearing its container and instantiating one entry
 * per member, and the entries receive callbacks for block, remove, accept, decline or unblock.
 * Those callbacks call the service and then rebuild the lists the change affects. Friends and
 * requests are rebuilt on enable and on a timer while signed in, with blocked players filtered out
 * of both; the blocked list is rebuilt on enable and after a block or unblock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Unity.Services.Friends;
using Unity.Services.Friends.Exceptions;
using Unity.Services.Friends.Models;
using Unity.Services.Lobbies.Models;
using UnityEngine;
using TMPro;
using UnityEngine.Localization.Settings;

public class RelationshipManager : MonoBehaviour {
    public Transform friendsView;
    public Transform requestsView;
    public Transform blockedView;
    
    public FriendEntryUI friendEntryUIPrefab;
    public FriendRequestUI friendRequestUIPrefab;
    public BlockedPlayerUI blockedPlayerUIPrefab;

    public TMP_InputField friendCodeInput;
    
    /// <summary>
    /// Seconds between periodic rebuilds of the friends and requests lists.
    /// </summary>
    public float friendsRefreshRate = 30f;
    
    /// <summary>
    /// Starts at zero, so the first Update while signed in rebuilds at once; after a rebuild at
    /// 12.5 s with the 30 s default, the next is due at 42.5 s.
    /// </summary>
    private float nextRefreshTime;

    private void OnEnable() {
        // When not signed in, the lists are emptied instead of queried, so no earlier entries
        // remain showing.
        if (Authentication.IsSignedIn == false) {
            ClearView(friendsView);
            ClearView(requestsView);
            ClearView(blockedView);
            return;
        }

        UpdateFriendsView();
        UpdateRequestsView();
        UpdateBlockedView();
    }

    private void Update() {
        if (Authentication.IsSignedIn == false) return;
        
        if (Time.time >= nextRefreshTime) {
            nextRefreshTime = Time.time + friendsRefreshRate;    

            UpdateFriendsView();
            UpdateRequestsView();
        }
    }

    private void UpdateFriendsView() {
        ClearView(friendsView);
        
        var friends = GetFriends();
        foreach (var friend in friends) {
            var newItem = Instantiate(friendEntryUIPrefab.gameObject, friendsView).GetComponent<FriendEntryUI>();
            newItem.Initialize(friend, BlockFriend, RemoveFriend);
        }
    }

    private void UpdateRequestsView() {
        ClearView(requestsView);
        
        var requests = GetRequests();
        foreach (var request in requests) {
            var newItem = Instantiate(friendRequestUIPrefab.gameObject, requestsView).GetComponent<FriendRequestUI>();
            newItem.Initialize(request, AcceptRequest, DeclineRequest, BlockFriend);
        }
    }
    
    private void UpdateBlockedView() {
        ClearView(blockedView);
        
        var blockedMembers = GetBlocks();
        foreach (var blockedMember in blockedMembers) {
            var newItem = Instantiate(blockedPlayerUIPrefab.gameObject, blockedView).GetComponent<BlockedPlayerUI>();
            newItem.Initialize(blockedMember, UnblockFriend);
        }
    }


    /// <summary>
    /// Destroy is deferred to the end of the frame, so childCount and the child indexes stay stable
    /// while this loop runs and every child is removed.
    /// </summary>
    private void ClearView(Transform view) {
        for (int i = 0; i < view.childCount; i++) {
            Destroy(view.GetChild(i).gameObject);
        }
    }

    public static List<Unity.Services.Friends.Models.Member> GetFriends() {
        return GetNonBlockedMembers(FriendsService.Instance.Friends);
    }

    private List<Unity.Services.Friends.Models.Member> GetRequests() {
        return GetNonBlockedMembers(FriendsService.Instance.IncomingFriendRequests);
    }

    private List<Unity.Services.Friends.Models.Member> GetBlocks() {
        return FriendsService.Instance.Blocks.Select(relationship => relationship.Member).ToList();
    }

    /// <summary>
    /// Keeps a relationship only if its member id matches no blocked member id; with friends A and
    /// B and B blocked, the result is A. An empty block list keeps everything, since All is true
    /// for an empty sequence.
    /// </summary>
    private static List<Unity.Services.Friends.Models.Member> GetNonBlockedMembers(IReadOnlyList<Relationship> relationships) {
        var blocks = FriendsService.Instance.Blocks;
        
        return relationships
            .Where(relationship => blocks.All(blockedRelationship => blockedRelationship.Member.Id != relationship.Member.Id))
            .Select(relationship => relationship.Member)
            .ToList();
    }

    /// <summary>
    /// Returns true if the result is a pending request, or a friendship when that player had
    /// already asked. Only RelationshipsServiceException is caught here.
    /// </summary>
    private async Task<bool> SendFriendRequest(string playerId) {
        try {
            var newRelationship = await FriendsService.Instance.AddFriendAsync(playerId);
            Debug.Log($"Friend request sent to {playerId}.");
            return newRelationship.Type == RelationshipType.FriendRequest || newRelationship.Type == RelationshipType.Friend;
        }
        catch (RelationshipsServiceException e) {
            Debug.Log($"Failed to Request {playerId} - {e}.");
            return false;
        }
    }

    private async void RemoveFriend(string playerId) {
        try {
            await FriendsService.Instance.DeleteFriendAsync(playerId);
            Debug.Log($"{playerId} was removed from the friends list.");
            UpdateFriendsView();
        }
        catch (RelationshipsServiceException e) {
            Debug.Log($"Failed to remove {playerId}.");
            Debug.LogError(e);
        }
    }

    /// <summary>
    /// All three lists are rebuilt because a block moves the member out of the friends and requests
    /// lists and into the blocked list.
    /// </summary>
    private async void BlockFriend(string playerId) {
        try {
            await FriendsService.Instance.AddBlockAsync(playerId);
            Debug.Log($"{playerId} was blocked.");
            UpdateFriendsView();
            UpdateRequestsView();
            UpdateBlockedView();
        }
        catch (RelationshipsServiceException e) {
            Debug.Log($"Failed to block {playerId}.");
            Debug.LogError(e);
        }
    }
    
    /// <summary>
    /// After unblocking, the member can appear again among friends, so that list is rebuilt along
    /// with the blocked list.
    /// </summary>
    private async void UnblockFriend(string playerId) {
        try {
            await FriendsService.Instance.DeleteBlockAsync(playerId);
            Debug.Log($"{playerId} was unblocked.");
            UpdateFriendsView();
            UpdateBlockedView();
        }
        catch (RelationshipsServiceException e) {
            Debug.Log($"Failed to unblock {playerId}.");
            Debug.LogError(e);
        }
    }
    
    /// <summary>
    /// Accepting is done by adding the requester as a friend, and the returned result decides
    /// whether the requests and friends lists are rebuilt.
    /// </summary>
    private async void AcceptRequest(string playerId) {
        try {
            // SendFriendRequest catches service errors itself and returns false instead.
            if (!await SendFriendRequest(playerId)) {
                Debug.Log($"Failed to accept request from {playerId}.");
                return;
            }
            Debug.Log($"Friend request from {playerId} was accepted.");
            UpdateRequestsView();
            UpdateFriendsView();
        } catch (RelationshipsServiceException e) {
            Debug.Log($"Failed to accept request from {playerId}.");
            Debug.LogError(e);
        }
    }
    
    /// <summary>
    /// Declining deletes the incoming request, and the friends list is rebuilt along with the
    /// requests list.
    /// </summary>
    private async void DeclineRequest(string playerId) {
        try {
            await FriendsService.Instance.DeleteIncomingFriendRequestAsync(playerId);
            Debug.Log($"Friend request from {playerId} was declined.");
            UpdateRequestsView();
            UpdateFriendsView();
        }
        catch (RelationshipsServiceException e) {
            Debug.Log($"Failed to decline request from {playerId}.");
            Debug.LogError(e);
        }
    }
    
    /// <summary>
    /// The input text is passed unchanged as the player id; a false result, including a caught
    /// service error, shows the failure message in an OK dialog.
    /// </summary>
    public async void AddFriend_OnClick() {
        var playerCode = friendCodeInput.text;
        var success = await SendFriendRequest(playerCode);
        var message = success ? "Request sent" : "Failed to send";
        
        ConfirmationDialog.InitializeOK_Static(message);
    }
}
