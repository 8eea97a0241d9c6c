/// <summary>
/// An incoming friend request: Accept, Decline, Block.
/// </summary>
public class FriendRequestUI : MemberEntryUI
{
}
