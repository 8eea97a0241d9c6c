using System;
using System.Threading.Tasks;
using Unity.Services.Authentication;
using Unity.Services.Core;

/// <summary>
/// Anonymous sign-in to the game services under a profile; each profile keeps its own player id.
/// </summary>
public static class Authentication
{
    public static string PlayerId => AuthenticationService.Instance.PlayerId;
    public static bool IsSignedIn => AuthenticationService.Instance.IsSignedIn;

    /// <summary>
    /// Initialises the services for the profile and signs in, trying up to tries times a second apart.
    /// </summary>
    public static async Task Authenticate(string profile, int tries)
    {
        var options = new InitializationOptions();
        options.SetProfile(profile);
        await UnityServices.InitializeAsync(options);

        for (int i = 1; !IsSignedIn; i++)
        {
            try
            {
                await AuthenticationService.Instance.SignInAnonymouslyAsync();
            }
            catch (Exception) when (i < tries)
            {
                await Task.Delay(1000);
            }
        }
    }
}
