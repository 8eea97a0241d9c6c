/// <summary>
/// Holds string keys and a name shared as compile-time constants.
/// </summary>
public class Constants
{
    public const string PlayerName = "Player Name";
    public const string JoinKey = "j";
    public const string GameTypeKey = "t";
}
