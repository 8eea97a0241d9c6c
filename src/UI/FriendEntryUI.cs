/// <summary>
/// A friend: Block, Remove.
/// </summary>
public class FriendEntryUI : MemberEntryUI
{
}
