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
        SceneManager.LoadScene(0);
        Play.Do("wait 0.1");
        Assert.Equal("anna@its.it", Play.Get<TMPro.TMP_InputField>("Canvas/AccessPanel/Email").text);
        Assert.Equal("Anna", Play.Get<TMPro.TMP_InputField>("Canvas/AccessPanel/Nickname").text);
        Assert.True(Play.Get<UnityEngine.UI.Button>("Canvas/AccessPanel/Continue").interactable);
    }
}
