/*
 * Starts the game from its menu and checks what the player first meets: music, the loading screen,
 * sign-in, the save slots, the quit dialog and the rules. The save-slot test points the game at a
 * fresh temporary folder through PERSISTENT_DATA_PATH. It clears that variable again in finally,
 * so later tests do not see the folder.
 */
using System;
using System.IO;
using System.Linq;
using Managers;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static Support;

public class MenuTests
{
    [Fact]
    public void StartPlaysMusicLoadsSignsInAndShowsTheOptions()
    {
        Game.Start();
        // One start is expected to play the menu theme, run loading to 100% and then remove the
        // screen. It should also sign in with a "Player ..." name and leave exactly one
        // NetworkManager root.
        Assert.Equal("Menu theme", Host.Find("Music").GetComponent<AudioSource>().clip.name);
        Assert.Equal("100%", Host.Find("Loading").GetComponent<LoadingScreen>().progressText.text);
        Assert.Null(Host.Find("Loading screen"));
        Assert.True(Authentication.IsSignedIn);
        Assert.StartsWith("Player ", Text("Player name"));
        Assert.Single(Host.Roots(), root => root.GetComponent<NetworkManager>() != null);
        Assert.Equal("Slot 0: empty", Text("Slot 0/Slot label"));
        Assert.Null(Host.Find("Logo screen"));
        Assert.NotNull(Host.Find("Options screen"));
        Assert.NotNull(Host.Find("Online panel"));
    }

    [Fact]
    public void EscapeAsksBeforeQuittingAndNoKeepsTheMenu()
    {
        Game.Start();
        Run("key Escape");
        Assert.Equal("Do you really want to quit the game?", Text("Dialog panel/Message"));
        Run("click No");
        // No only closes the dialog; the quit request comes from Yes.
        Assert.Null(Host.Find("Dialog panel"));
        Assert.False(Application.quitRequested);

        Run("click Back", "click Yes");
        Assert.True(Application.quitRequested);
    }

    [Fact]
    public void RulesOpenFromTheirPrefabAndClose()
    {
        Game.Start();
        Run("click Rules");
        Assert.StartsWith("Draw a tile", Text("Rules(Clone)/Rules text"));
        Run("click Close button");
        Assert.Null(Host.Find("Rules(Clone)"));
    }

    [Fact]
    public void EmptySlotStartsANewGameAndASavedSlotLoadsIt()
    {
        var folder = Path.Combine(Path.GetTempPath(), "saves-" + Guid.NewGuid());
        Directory.CreateDirectory(folder);
        // Slot 1 gets a save file holding just its ID, while slot 0 has none.
        File.WriteAllText(Path.Combine(folder, "save1.json"), "{\"ID\": 1}");
        Environment.SetEnvironmentVariable("PERSISTENT_DATA_PATH", folder);
        try
        {
            Game.Start();
            Assert.Equal("Slot 0: empty", Text("Slot 0/Slot label"));
            Assert.Equal("Slot 1: saved game", Text("Slot 1/Slot label"));
            Run("click Slot 1");
            // A saved slot loads its game into the gameplay scene as the only scene, with newGame
            // false and the save's ID.
            Assert.False(GameManager.newGame);
            Assert.Equal(1, GameManager.CurrentSave.ID);
            Assert.Equal("GameplayScene", SceneManager.GetSceneAt(0).name);
            Assert.Equal(1, SceneManager.sceneCount);
            Assert.Null(Host.Find("Loading screen"));

            Game.Start();
            Run("click Slot 0");
            // An empty slot starts a new game with the slot's ID and opens setup.
            Assert.True(GameManager.newGame);
            Assert.Equal(0, GameManager.CurrentSave.ID);
            Assert.NotNull(Host.Find("Setup"));
        }
        finally { Environment.SetEnvironmentVariable("PERSISTENT_DATA_PATH", null); }
    }
}
