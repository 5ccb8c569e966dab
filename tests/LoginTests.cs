/*
 * Drives the login scene through the Play helper's scripted lines and checks the access panel, the
 * redirect screen, the Photon room and the saved preferences. Each test resets the host with
 * Play.Start or Scene.Hub. It then issues "type", "click", "submit" and "wait" lines, and each
 * wait advances engine time so that timed panels can be checked between steps. The cases cover the
 * saved-login prefill, a full login into the hub, rejected input, the start-up notice set from
 * environment variables, and the screen buttons.
 */
using System;
using MetaversePack.Runtime;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class LoginTests
{
    [Fact]
    public void LoginSceneStartsWithTheSavedEmailAndNickname()
    {
        Play.Start();
        PlayerPrefs.SetString("PlayerEmail", "anna@its.it");
        PlayerPrefs.SetString("PlayerName", "Anna");
        // Reloading scene 0 after the preferences are written makes the access panel read the
        // saved values when it starts.
        SceneManager.LoadScene(0);
        Play.Do("wait 0.1");
        Assert.Equal("anna@its.it", Play.Get<TMPro.TMP_InputField>("Canvas/AccessPanel/Email").text);
        Assert.Equal("Anna", Play.Get<TMPro.TMP_InputField>("Canvas/AccessPanel/Nickname").text);
        Assert.True(Play.Get<UnityEngine.UI.Button>("Canvas/AccessPanel/Continue").interactable);
    }

    [Fact]
    public void LoginTakesTheUserIntoTheHub()
    {
        Play.Start();
        // With nothing typed yet, Continue is not interactable, so the typed email and nickname
        // below are what enable it.
        Assert.False(Play.Get<UnityEngine.UI.Button>("Canvas/AccessPanel/Continue").interactable);
        // The 0.06 s wait here and the 0.04 s wait below split one 0.1 s span, so the connecting
        // panel is seen before the redirect panel replaces it.
        Play.Do("type Canvas/AccessPanel/Email mario@rossi.it", "type Canvas/AccessPanel/Nickname Mario", "click Canvas/AccessPanel/Continue", "wait 0.06");
        Assert.True(Host.Find("Canvas/ConnectingPanel").activeSelf);
        Play.Do("wait 0.04");
        Assert.True(Host.Find("Canvas/RedirectPanel").activeSelf);
        Assert.Equal("Hub World", Play.Text("Canvas/RedirectPanel/NomeSede"));
        Play.Do("wait 1");
        Assert.Equal("HubWorld", SceneManager.GetActiveScene().name);
        Assert.Equal("HubWorld", PhotonNetwork.CurrentRoom.Name);
        Assert.NotEqual(0, ConnectionStabilizer.userID);
        Assert.Equal("Mario", PlayerPrefs.GetString("PlayerName"));
        // The stabilizer found in the hub must be the only one left after returning to scene 0, so
        // reloading the first scene must not create a second instance.
        var stabilizer = UnityEngine.Object.FindObjectOfType<ConnectionStabilizer_ITSTour>();
        SceneManager.LoadScene(0);
        Play.Do("wait 0.1");
        Assert.Equal(new[] { stabilizer }, UnityEngine.Object.FindObjectsOfType<ConnectionStabilizer_ITSTour>());
        Assert.Empty(EngineHost.Errors);
    }

    [Theory]
    [InlineData("mario", "Mario", "Inserisci una email valida prima di proseguire")]
    [InlineData("mario@rossi.it", "", "Inserisci un nickname valido prima di proseguire")]
    [InlineData("mario@rossi.it", "watcher", "Il nickname \"Watcher\" non è utilizzabile")]
    [InlineData("mario@rossi.it", "Mario", "Non è possibile raggiungere il server, riprova più tardi")]
    public void BadInputOrRefusedSettingsStayOnTheAccessScreen(string email, string nickname, string error)
    {
        Play.Start();
        // Only the unreachable-server case blanks the private _databasePrefix on the
        // ConnectionStabilizer instance through reflection, so its login fails at the server step
        // rather than at input checks.
        if (error.StartsWith("Non"))
            typeof(ConnectionStabilizer).GetField("_databasePrefix", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .SetValue(ConnectionStabilizer.instance, "");
        Play.Login(email, nickname);
        Assert.Equal(error, Scene.Error);
        // Alpha 1 means the error group is fully shown, not just filled with text.
        Assert.Equal(1f, Play.Get<CanvasGroup>("Canvas/AccessPanel/Error").alpha);
        Assert.True(Host.Find("Canvas/AccessPanel").activeSelf);
        // No failure case may leave a Photon connection open.
        Assert.False(PhotonNetwork.IsConnected);
    }

    [Theory]
    [InlineData("0.5", "Benvenuti", "Benvenuti")]
    [InlineData("2.0", null, "Aggiorna l'applicazione all'ultima versione per accedere")]
    public void StartUpNoticeShowsItsTextOrAsksForAnUpdate(string minimum, string notice, string shown)
    {
        // Both values are set before Play.Start so start-up reads them: a minimum of 0.5 shows the
        // notice text in the error label, and 2.0 shows the update request instead.
        Environment.SetEnvironmentVariable("METAVERSE_MIN_VERSION", minimum);
        Environment.SetEnvironmentVariable("METAVERSE_NOTICE", notice);
        try
        {
            Play.Start();
            Play.Do("wait 0.2");
            Assert.Equal(shown, Scene.Error);
        }
        finally
        {
            // Clearing in finally keeps these variables from leaking into later tests, because all
            // tests share one process and run one at a time.
            Environment.SetEnvironmentVariable("METAVERSE_MIN_VERSION", null);
            Environment.SetEnvironmentVariable("METAVERSE_NOTICE", null);
        }
    }

    [Fact]
    public void ScreenButtonsSwitchScreensAndScenes()
    {
        Scene.Hub();
        SceneManager.LoadScene(0);
        Play.Do("wait 0.1");
        // Hiding the description first lets the check below prove that Retry shows it again.
        Host.Find("Canvas/StageSelectorPanel/DescrizioneStage").SetActive(false);
        Play.Do("click Canvas/StageSelectorPanel/Retry");
        Assert.True(Host.Find("Canvas/StageSelectorPanel").activeSelf);
        Assert.True(Host.Find("Canvas/StageSelectorPanel/DescrizioneStage").activeSelf);
        Play.Do("click Canvas/StageSelectorPanel/Logout", "wait 0.1");
        Assert.True(Host.Find("Canvas/AccessPanel").activeSelf);
        Assert.False(PhotonNetwork.IsConnected);
        // Logging in again and reloading scene 0 opens on the stage selector, from which Back must
        // return to an access panel with an empty nickname.
        Play.Login();
        SceneManager.LoadScene(0);
        Play.Do("wait 0.1", "click Canvas/StageSelectorPanel/Back");
        Assert.True(Host.Find("Canvas/AccessPanel").activeSelf);
        Assert.Equal("", Play.Get<TMPro.TMP_InputField>("Canvas/AccessPanel/Nickname").text);
        // Quit only raises QuitRequested, while Avatar switches to build index 1, which is seen
        // after one more engine frame.
        Play.Do("click Canvas/AccessPanel/Quit", "click Canvas/AccessPanel/Avatar");
        Assert.True(EngineHost.QuitRequested);
        EngineHost.Frame();
        Assert.Equal(1, Scene.ActiveIndex);
    }
}
