/*
 * Drives the main menu: on start it plays the menu music, shows a loading screen and runs a staged
 * startup that reports progress to that screen. Startup loads the locale, signs in, starts the
 * friends service with an invite listener, creates a network manager if none exists and
 * initializes saving, then swaps the logo screen for the options screen. Escape and the back
 * button both open a quit confirmation, and the rules button opens a closable rules panel.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Unity.Netcode;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Friends;
using Unity.Services.Friends.Notifications;
using UnityEngine.Localization.Settings;

public class MenuManager : MonoBehaviour
{
    private static bool skipIntro;

    public Canvas canvas;
    public GameObject rulesPrefab;
    public GameObject logoScreen;
    public GameObject optionsScreen;
    public GameObject onlineOptionsPanel;
    public NetworkManager networkManagerPrefab;
    public Image gameLogo;
    private Vector3 startPos;
    public LocaleSelector localeSelector;


    /// <summary>
    /// Progress is cumulative out of 100: 10 after the locale, 60 after sign-in, 70 after the
    /// friends service, 90 after the network manager check and 100 after saving, so each stage's
    /// share is its step size.
    /// </summary>
    async Task InitializeAsync(IProgress<int> progress)
    {
        var progressValue = 0;
        localeSelector.LoadLocale();
        progressValue += 10;
        progress?.Report(progressValue);


        // Sign-in errors are logged and swallowed so startup still reaches the menu; the online
        // options panel further down is shown only when Authentication reports a signed-in user.
        try
        {
            await LobbyHelper.Instance.Login();
            await LobbyHelper.Instance.AwaitLocalUserInitialization();
        }
        catch (Exception e)
        {
            Carcassonne.Debug.LogError("Error signing in");
        }
        
        progressValue += 50;
        progress?.Report(progressValue);
        
        try
        {
            await FriendsService.Instance.InitializeAsync();
            await SubscribeToInvites();
        }
        catch (Exception e)
        {
            Carcassonne.Debug.LogError("Initializing Friends service");
        }

        progressValue += 10;
        progress?.Report(progressValue);

        // A network manager is instantiated only when no singleton already exists, so at most one
        // is created here.
        if (NetworkManager.Singleton == null)
        {
            Instantiate(networkManagerPrefab.gameObject);
        }

        progressValue += 20;
        progress?.Report(progressValue);

        Managers.SavingManager.Instance.Initialize();
        
        progressValue += 10;
        progress?.Report(progressValue);

        logoScreen.SetActive(false);
        optionsScreen.SetActive(true);

        onlineOptionsPanel.SetActive(Authentication.IsSignedIn);


        progressValue = 100;
        progress?.Report(progressValue);
    }

    private async void Start()
    {
        AudioManager.PlayMusic("Menu theme");
        
        // The progress object is handed to the loading screen before initialization starts, so the
        // screen receives every report.
        var progress = new Progress<int>();
        LoadingScreen.Show_Static(progress);
        
        await InitializeAsync(progress);
    }

    private void Update() {
        if (Input.GetKeyDown(KeyCode.Escape)) {
            ExitGame();
        }
    }


    private void LogoAnimation() {
        gameLogo.transform.localPosition = startPos + new Vector3(0,400,0);
        LeanTween.moveY(gameLogo.rectTransform, startPos.y, 2.0f);
    }

    private void ExitGame() {
        ConfirmationDialog.InitializeConfirmation_Static(
            LocalizationSettings.StringDatabase.GetLocalizedString("StringTable", "quit_game"),
            Application.Quit);
    }

    private async Task SubscribeToInvites()
    {
        // Each received message is read as an invite; the sender's name fills the localized
        // prompt, and confirming joins the lobby with the invite's code.
        FriendsService.Instance.MessageReceived += e =>
        {
            var receivedMessage = e.GetMessageAs<Invite>();

            ConfirmationDialog.InitializeConfirmation_Static(
                LocalizationSettings.StringDatabase.GetLocalizedString("StringTable", "invite_received", new List<object> { receivedMessage.PlayerName }),
                () => LobbyHelper.Instance.JoinLobby(receivedMessage.Code));
        };
    }

    public async void PlayButton_OnClick() {
    }

    public void BackButton_OnClick() {
        ExitGame();
    }

    public void RulesButton_OnCLick() {
        GameObject rulesObj = Instantiate(rulesPrefab, canvas.transform);

        // The close button is found by its child name; if no child has that name, the panel gets
        // no close handler.
        Transform closeButton = rulesObj.transform.Find("Close button");

        if (closeButton != null) {
            closeButton.GetComponent<Button>().onClick.AddListener(() => Destroy(rulesObj));
        }
    }
}
