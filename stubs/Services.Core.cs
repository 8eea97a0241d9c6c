// Stand-in for Unity Gaming Services Core (Unity.Services.Core): initialisation with a profile,
// which picks the sign-in account the other service stand-ins act for.
using System.Threading.Tasks;

namespace Unity.Services.Core
{
    public enum ServicesInitializationState { Uninitialized, Initialized }

    public class InitializationOptions
    {
        internal string profile = "default";
        public InitializationOptions SetProfile(string profile) { this.profile = profile; return this; }
    }

    public static class UnityServices
    {
        public static ServicesInitializationState State { get; private set; }
        internal static string Profile { get; private set; } = "default";

        public static Task InitializeAsync(InitializationOptions options = null)
        {
            Profile = options?.profile ?? "default";
            State = ServicesInitializationState.Initialized;
            return Task.CompletedTask;
        }
    }
}
