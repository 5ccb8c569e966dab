/*
 * Checks the hub's interactive objects: an info box with an image carousel, a video box, a venue
 * portal and a classroom portal. Each test starts logged in through Scene.Hub and walks into a
 * trigger with "enter". It then uses press and release of UI/Interact and checks the panels, the
 * player's controls, the active scene and the Photon room.
 */
using System.Linq;
using MetaversePack.Runtime;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using Xunit;

public class VenueTests
{
    /// <summary>
    /// Reads the scroll snap's text, which has the form seen in the asserts, such as panel 2 of 4
    /// with the sprite name.
    /// </summary>
    private static string Image(string box) => Play.Get<DanielLochner.Assets.SimpleScrollSnap.SimpleScrollSnap>($"{box}/Panel/Images").ToString();

    [Fact]
    public void InfoboxOpensShowsItsImagesInTurnAndCloses()
    {
        Scene.Hub();
        Play.Do("enter InfoBox", "wait 0.3");
        Assert.Equal(1f, Play.Get<CanvasGroup>("InfoBox/Hint").alpha);
        Play.Do("press UI/Interact", "release UI/Interact", "wait 0.1");
        Assert.Equal("La sede", Play.Text("InfoBox/Panel/Title"));
        Assert.Equal("Aule, laboratori e spazi comuni.", Play.Text("InfoBox/Panel/Description/Text"));
        Assert.False(Player.localPlayerInstance.controlsEnabled);
        Assert.False(Host.Find("Canvas/HUD/InteractionPanel").activeSelf);
        Assert.Equal("panel 1 of 4: sprite Aula", Image("InfoBox"));
        // A 5.2 s wait lets the carousel move on to the second image by itself.
        Play.Do("wait 5.2");
        Assert.Equal("panel 2 of 4: sprite Laboratorio", Image("InfoBox"));
        // Six more seconds after Close still show the second image, so the carousel does not
        // advance while the panel is closed.
        Play.Do("click InfoBox/Panel/Close", "wait 6");
        Assert.Equal("panel 2 of 4: sprite Laboratorio", Image("InfoBox"));
        Assert.True(Player.localPlayerInstance.controlsEnabled);
        Assert.True(Host.Find("Canvas/HUD/InteractionPanel").activeSelf);
        // Giving the trigger two images and reopening must rebuild the content with two children
        // and restart at the first image.
        Play.Get<InfoboxTrigger>("InfoBox").infoboxData.descriptionImages = new[] { new Sprite("Aula"), new Sprite("Atrio") };
        Play.Do("press UI/Interact", "release UI/Interact", "wait 0.1");
        Assert.Equal(2, Host.Find("InfoBox/Panel/Images/Content").transform.childCount);
        Assert.Equal("panel 1 of 2: sprite Aula", Image("InfoBox"));
        Assert.Empty(EngineHost.Errors);
    }

    [Fact]
    public void VideoBoxPlaysItsUrlIntoANewTextureUntilClosed()
    {
        Scene.Hub();
        Play.Do("enter VideoBox", "press UI/Interact", "release UI/Interact", "wait 0.1");
        var video = Play.Get<VideoPlayer>("VideoBox/Panel/Video/Player");
        Assert.True(video.isPlaying);
        Assert.Equal("https://www.metaverse-server.example/video/tour.mp4", video.url);
        // The player renders into a 1280 by 720 texture, and the same texture object is shown by
        // the RawImage.
        Assert.Equal((1280, 720), (video.targetTexture.width, video.targetTexture.height));
        Assert.Same(video.targetTexture, Play.Get<RawImage>("VideoBox/Panel/Video/Player").texture);
        Assert.False(Host.Find("VideoBox/Panel/Description").activeSelf);
        Play.Do("click VideoBox/Panel/Close");
        Assert.False(video.isPlaying);
        Assert.True(Player.localPlayerInstance.controlsEnabled);
        // After reopening, the old texture compares false as a destroyed Unity object, while the
        // player holds a new live one.
        var first = video.targetTexture;
        Play.Do("press UI/Interact", "release UI/Interact", "wait 0.1");
        Assert.False(first);
        Assert.True(video.targetTexture);
    }

    [Fact]
    public void InfoboxIgnoresPropsAndLetsGoOfTheKeyWhenDestroyed()
    {
        Scene.Hub();
        // A trigger entered by a plain prop collider, not the player, must neither react nor log
        // errors.
        Host.Find("InfoBox").SendMessage("OnTriggerEnter", new GameObject("Prop").AddComponent<BoxCollider>());
        Assert.Empty(EngineHost.Errors);
        Play.Do("enter InfoBox");
        // Destroying the box while the player stands inside must leave Interact harmless and
        // controls enabled.
        Object.Destroy(Host.Find("InfoBox"));
        Play.Do("wait 0.1", "press UI/Interact", "release UI/Interact", "wait 0.1");
        Assert.True(Player.localPlayerInstance.controlsEnabled);
        Assert.Empty(EngineHost.Errors);
    }

    [Fact]
    public void PortalTakesThePlayerToItsVenue()
    {
        Scene.Hub();
        Assert.Equal("Auditorium", Play.Text("Portal/Title"));
        Assert.Equal("Auditorium logo", Play.Get<Image>("Portal/Logo").sprite.name);
        // The portal passes through MainMenu first, then shows the redirect panel, and after 1 s
        // lands in the venue scene and the room with the same name.
        Play.Do("enter Portal", "wait 0.02");
        Assert.Equal("MainMenu", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        Play.Do("wait 0.02");
        Assert.True(Host.Find("Canvas/RedirectPanel").activeSelf);
        Assert.Equal("Auditorium", Play.Text("Canvas/RedirectPanel/NomeSede"));
        Play.Do("wait 1");
        Assert.Equal("Auditorium", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        Assert.Equal("Auditorium", PhotonNetwork.CurrentRoom.Name);
        Assert.True(Player.localPlayerInstance);
        Assert.True(ConnectionStabilizer.instance);
        Assert.Empty(EngineHost.Errors);
    }

    [Fact]
    public void MetaClassroomPortalOpensTheMenuWithItsPanel()
    {
        Scene.Hub();
        Assert.Equal("Aula Meta", Play.Text("MetaPortal/Title"));
        // This portal keeps the player in HubWorld, opens the menu on the MetaClassroom panel and
        // disables the player's controls.
        Play.Do("enter MetaPortal", "wait 0.1");
        Assert.True(Host.Find("Canvas/Menu").activeSelf);
        Assert.True(Host.Find("Canvas/Menu/MetaClassroom").activeSelf);
        Assert.False(Player.localPlayerInstance.controlsEnabled);
        Assert.Equal("HubWorld", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
    }
}
