/*
 * Holds the local user's lobby-facing state in CallbackValue fields, set from the constructor
 * arguments. ResetState clears host status and sets the status to Menu.
 */
using System;
using UnityEngine;
[Serializable]
public class LocalPlayer
{
    public DateTime LastUpdated;
    public CallbackValue<bool> IsHost = new(false);
    public CallbackValue<string> DisplayName = new("");
    public CallbackValue<PlayerStatus> UserStatus = new(PlayerStatus.None);

    // Unity Lobby Player Object ID
    public CallbackValue<string> ID = new("");
    public CallbackValue<int> Index = new(0);

    public LocalPlayer(string id, int index, bool isHost, string displayName = null, PlayerStatus status = PlayerStatus.None)
    {
        ID.Value = id;
        IsHost.Value = isHost;
        Index.Value = index;
        // A null displayName is stored as given, replacing the default.
        DisplayName.Value = displayName;
        UserStatus.Value = status;
    }
    public void ResetState()
    {
        IsHost.Value = false;
        UserStatus.Value = PlayerStatus.Menu;
    }
}
