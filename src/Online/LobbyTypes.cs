using System;

public enum PlayerStatus
{
    None,
    Menu
}

public enum GameType
{
    Regular,
    Color
}

/// <summary>
/// What the create screen asks for a new lobby.
/// </summary>
public class LobbyData
{
    public string Name;
    public int MaxPlayers;
    public bool IsPrivate;
    public GameType Type;
}

/// <summary>
/// Message sent to a friend: who invites and the lobby's join code.
/// </summary>
[Serializable]
public class Invite
{
    public string PlayerName;
    public string Code;
}
