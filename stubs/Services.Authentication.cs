// Stand-in for Unity Authentication (Unity.Services.Authentication), a sign-in service: anonymous
// sign-in per profile, each profile keeping one stable player id, and the player name.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Unity.Services.Core;

namespace Unity.Services.Authentication
{
    public class AuthenticationException : Exception
    {
        public AuthenticationException(string message) : base(message) { }
    }

    public class AuthenticationService
    {
        static readonly Dictionary<string, AuthenticationService> profiles = new();
        internal static readonly Dictionary<string, string> names = new();

        static AuthenticationService() => UnityEngine.Host.Resetting += () => { profiles.Clear(); names.Clear(); };

        public static AuthenticationService Instance
        {
            get
            {
                if (!profiles.TryGetValue(UnityServices.Profile, out var s))
                    profiles[UnityServices.Profile] = s = new AuthenticationService(UnityServices.Profile);
                return s;
            }
        }

        readonly string id;
        public bool IsSignedIn { get; private set; }
        public string PlayerId => IsSignedIn ? id : null;
        public string PlayerName => IsSignedIn && names.TryGetValue(id, out var n) ? n : null;

        AuthenticationService(string profile)
        {
            // The id comes from a hash of the profile name, so a profile gets the same id on every
            // run without any service call. Unity Authentication assigns player ids from its
            // servers.
            id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(profile))).Substring(0, 24);
        }

        public Task SignInAnonymouslyAsync()
        {
            if (UnityServices.State != ServicesInitializationState.Initialized) throw new AuthenticationException("Services are not initialized");
            IsSignedIn = true;
            if (!names.ContainsKey(id)) names[id] = null;
            return Task.CompletedTask;
        }

        public void SignOut() => IsSignedIn = false;

        public Task<string> UpdatePlayerNameAsync(string playerName)
        {
            if (!IsSignedIn) throw new AuthenticationException("Not signed in");
            names[id] = playerName;
            return Task.FromResult(playerName);
        }
    }
}
