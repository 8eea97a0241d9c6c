using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// Starts the program as its users meet it and gives the tests its commands and screen.
public static class Support
{
    public static void Start() => Game.Start();

    public static void Run(params string[] commands)
    {
        foreach (var c in commands) Game.Run(c);
    }

    public static string Text(string path) => Host.Find(path)?.GetComponent<TMPro.TextMeshProUGUI>()?.text;
}
