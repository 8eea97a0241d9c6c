/// <summary>
/// A blocked player: Unblock.
/// </summary>
public class BlockedPlayerUI : MemberEntryUI
{
}
