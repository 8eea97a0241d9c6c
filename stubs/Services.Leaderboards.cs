// Stand-in for Unity Leaderboards (Unity.Services.Leaderboards): the scripts only import it.
namespace Unity.Services.Leaderboards
{
    public static class LeaderboardsService { }
}
