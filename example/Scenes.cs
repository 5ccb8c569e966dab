// The host's scenes, built in code with the project's real components and their serialized fields,
// set as the inspector would (engine scenes are not written). Build index 0 MainMenu, 1 the avatar
// customization level, 2 the hub world, 3 a second venue.
using System;
using System.Reflection;
using ChatGptNpc;
using DanielLochner.Assets.SimpleScrollSnap;
using FrostweepGames.Plugins.GoogleCloud.StreamingSpeechRecognition;
using FrostweepGames.Plugins.GoogleCloud.TextToSpeech;
using MetaversePack.Runtime;
using Photon.Pun;
using PlayerController;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.Video;

public static class Scenes
{
    public static void Register()
    {
        // AvatarCustomization has an empty builder, so loading
        // SceneIndexes.AvatarCustomizationLevel gives a scene with no objects.
        EngineHost.RegisterScene("MainMenu", MainMenu);
        EngineHost.RegisterScene("AvatarCustomization", () => { });
        EngineHost.RegisterScene("HubWorld", HubWorld);
        // The Auditorium has only a local player and a painting. Painting.Start needs
        // ConnectionStabilizer.instance, and only MainMenu adds a ConnectionStabilizer.
        EngineHost.RegisterScene("Auditorium", () => { LocalPlayer(); new GameObject("Painting").AddComponent<Painting>(); });
    }

    /// <summary>
    /// The object names here are the paths Host commands use, such as Canvas/AccessPanel/Email.
    /// Every panel except AccessPanel starts inactive, so clicks on their buttons are refused until
    /// LoginMenu shows them.
    /// </summary>
    private static void MainMenu()
    {
        var canvas = Go("Canvas");
        var login = canvas.AddComponent<LoginMenu>();
        var access = Go("AccessPanel", canvas);
        var email = Add<TMP_InputField>(Go("Email", access));
        var nickname = Add<TMP_InputField>(Go("Nickname", access));
        var continueButton = Add<Button>(Go("Continue", access));
        var error = Go("Error", access);
        // The error box starts fully transparent through its CanvasGroup alpha.
        Add<CanvasGroup>(error, "alpha", 0f);
        var errorText = Text(error, "Text", "");
        Add<Button>(Go("Link", error));
        Button(access, "Avatar", login.LoadAvatarCustomizationLevel);
        Button(access, "Quit", login.QuitApplication);
        var connecting = Go("ConnectingPanel", canvas, false);
        Text(connecting, "Text", "Connessione in corso...");
        Button(connecting, "Cancel", login.DisconnectAndLogin);
        var redirect = Go("RedirectPanel", canvas, false);
        var stages = Go("StageSelectorPanel", canvas, false);
        Button(stages, "Back", login.BackToLogin);
        Button(stages, "Logout", login.DisconnectAndLogin);
        var downloadError = Go("ErroreDownloadStage", stages, false);
        Button(stages, "Retry", login.BackToLevelSelection);
        // Arguments alternate between a field name and its value. Each name must match a
        // serialized field of LoginMenu, or Set throws. errorText takes an array of one text.
        Set(login, "loading", Add<Image>(Go("Loading", canvas)), "accessPanel", access, "connectingPanel", connecting,
            "redirectPanel", redirect, "stageSelectorPanel", stages, "descrizioneStage", Go("DescrizioneStage", stages),
            "avvisoDownloadStage", Go("AvvisoDownloadStage", stages, false), "downloadStage", Go("DownloadStage", stages, false),
            "erroreDownloadStage", downloadError, "titlePanel", Go("TitlePanel", canvas, false), "errorText", new TMP_Text[] { errorText },
            "email", email, "infoNomeSede", Text(redirect, "NomeSede", ""), "infoIndirizzoSede", Text(redirect, "IndirizzoSede", ""),
            "infoDownloadText", Text(stages, "InfoDownload", "Download di {0}"), "infoDownloadProgressSede", Text(stages, "InfoDownloadProgress", "{0}%"),
            "hubWorldInfoSede", Resources.Load<InfoSede>("InfoSede/HubWorld"));
        Scrollbar(canvas);

        var nickManager = Add<PlayerNickManager>(Go("PlayerNickManager"), "nicknameField", nickname, "continueButton", continueButton);
        // These listeners are added in code. Every edit of the nickname re-runs
        // CheckEmptyInputField, and Continue submits the nickname's current text.
        nickname.onValueChanged.AddListener(_ => nickManager.CheckEmptyInputField());
        continueButton.onClick.AddListener(() => nickManager.OnSubmit(nickname.text));
        Add<ConnectionStabilizer_ITSTour>(Go("ConnectionStabilizer"), "_databasePrefix", "ITSTour_");
        Go("GamepadMenu").AddComponent<GamepadMenuInteractions>();
    }

    private static void HubWorld()
    {
        // The player is built first, so Player.localPlayerInstance is set before the managers and
        // menus below are added.
        LocalPlayer();
        var managers = Go("Managers");
        managers.AddComponent<InteractionManager>();
        managers.AddComponent<ButtonHintManager>();
        var voice = managers.AddComponent<VoiceManager>();
        managers.AddComponent<GamepadMenuInteractions>();

        var canvas = Go("Canvas");
        var hud = Go("HUD", canvas);
        var interactionPanel = Go("InteractionPanel", hud);
        // Go reuses the existing Canvas/Microphones child, so all device buttons share one parent
        // and are named after their device. Each lambda captures its own mic from that loop pass.
        foreach (var mic in GCStreamingSpeechRecognition.Microphones)
            Button(Go("Microphones", canvas), mic, () => voice.UseMicrophone(mic));
        var menu = Go("Menu", canvas, false);
        Add<InGameMenu>(Go("InGameMenu"), "hud", hud, "menuPanel", menu, "metaClassroomPanel", Go("MetaClassroom", menu, false));
        Scrollbar(canvas);
        var border = Rect("Border", Go("Joystick", canvas));
        // The joystick component goes on the Joystick object, the parent of Border. Knob is a
        // child of Border.
        Add<VirtualGamepadControls>(border.parent.gameObject, "joystick",
            new FloatingJoystick { virtualJoystickBorderRectTransform = border, knob = Rect("Knob", border.gameObject) });

        Guide();
        var images = new[] { new Sprite("Aula"), new Sprite("Laboratorio"), new Sprite("Biblioteca"), new Sprite("Giardino") };
        // The info box has four images and no video URL. The video box below has a URL, no images
        // and an empty description.
        Infobox("InfoBox", interactionPanel, Data(InfoboxData.BoxType.Info, "La sede", "Aule, laboratori e spazi comuni.", images, null));
        Infobox("VideoBox", interactionPanel, Data(InfoboxData.BoxType.Video, "Il video", "", new Sprite[0], "https://www.metaverse-server.example/video/tour.mp4"));
        // Portal goes to the Auditorium venue. MetaPortal has no venue and is flagged as the meta
        // classroom.
        Portal("Portal", Resources.Load<InfoSede>("InfoSede/Auditorium"), false, "");
        Portal("MetaPortal", null, true, "Aula Meta");
        Go("Painting").AddComponent<Painting>();
    }

    /// <summary>
    /// PhotonView is added with IsMine already true before Player_ITSTour. The player's Awake runs
    /// when the component is added, and at that point it must see IsMine true to become the local
    /// player.
    /// </summary>
    private static void LocalPlayer()
    {
        var player = Go("Player");
        Add<PhotonView>(player, "IsMine", true);
        player.AddComponent<BoxCollider>();
        player.AddComponent<Player_ITSTour>();
        // The MainCamera tag is what lets Camera.main find this camera.
        Go("Camera", player).AddComponent<Camera>().gameObject.tag = "MainCamera";
    }

    private static void Guide()
    {
        var guide = Go("Guide");
        guide.AddComponent<GCStreamingSpeechRecognition>();
        // The chat handler starts from a payload with one system message.
        var payload = ScriptableObject.CreateInstance<ChatGptPayload>();
        payload.name = "Payload";
        payload.messages = new[] { new PayloadMessage(PayloadMessage.RoleType.system, "Sei Sofia, la guida della sede. Rispondi in italiano, in breve.") };
        Add<ChatGptHandler>(guide, "initialChatGptPayload", payload);
        guide.AddComponent<GCTextToSpeech>();
        guide.AddComponent<AudioSource>();
        var chat = Go("Chat", guide);
        var content = Rect("Content", Go("Scroll", chat));
        Add<ScrollRect>(content.parent.gameObject, "content", content);
        var npc = guide.AddComponent<ChatBotNpcInteractions>();
        var record = Button(chat, "Record", () => npc.StartStopRecordButton(true));
        var stop = Button(chat, "Stop", () => npc.StartStopRecordButton(false));
        // The start-recording label starts active and the end-recording label starts inactive.
        // cutPhrases is 8.
        Set(npc, "speechRecognitionContextWords", "Sofia,ITS,sede", "speechResultText", Text(chat, "Speech", ""), "totalText", Text(chat, "Answer", ""),
            "ttsVoiceGender", FrostweepGames.Plugins.GoogleCloud.TextToSpeech.Enumerators.SsmlVoiceGender.FEMALE, "ttsLanguageCode", "it-IT",
            "ttsName", "it-IT-Standard-A", "cutPhrases", 8, "canvasGroup", chat.AddComponent<CanvasGroup>(), "hintButtonCG", Add<CanvasGroup>(Go("Hint", guide)),
            "botCamera", Go("Camera", guide).AddComponent<Camera>(), "chatHistory", Text(chat, "History", ""),
            "startRecText", Go("StartRec", record.gameObject), "endRecText", Go("EndRec", stop.gameObject, false),
            "loadingButtonAnimator", Add<Animator>(Go("Loading", chat)), "micImage", Add<Image>(Go("Mic", chat)));
    }

    private static InfoboxData Data(InfoboxData.BoxType type, string title, string description, Sprite[] images, string url)
    {
        var data = ScriptableObject.CreateInstance<InfoboxData>();
        // The asset is named after its title.
        data.name = title;
        (data.boxType, data.title, data.description, data.descriptionImages, data.videoUrl) = (type, title, description, images, url);
        return data;
    }

    private static void Infobox(string name, GameObject interactionPanel, InfoboxData data)
    {
        var box = Go(name);
        var panel = Go("Panel", box);
        var video = Go("Player", Go("Video", panel));
        video.AddComponent<RawImage>();
        var images = Go("Images", panel);
        var imagePrefab = EngineHost.Asset(() =>
        {
            var prefab = Go("Image panel");
            Go("Image", prefab).AddComponent<Image>();
            return prefab;
        });
        // InfoboxLoader and InfoboxTrigger sit on the same box object.
        // InGameMenu.InfoboxPanelEnter fetches the loader from the trigger's object, so splitting
        // them would break opening.
        Add<InfoboxLoader>(box, "title", Text(panel, "Title", ""), "description", Text(Go("Description", panel), "Text", ""),
            "videoPlayer", video.AddComponent<VideoPlayer>(), "scrollPanel", Add<SimpleScrollSnap>(images, "Content", Rect("Content", images)),
            "hintButtonCG", Add<CanvasGroup>(Go("Hint", box)), "buttonInteractionPanel", interactionPanel, "infoboxPanel", panel.AddComponent<CanvasGroup>(),
            "imagePrefab", imagePrefab, "closeButton", Add<Button>(Go("Close", panel)));
        Add<InfoboxTrigger>(box, "infoboxData", data, "buttonInteractionPanel", interactionPanel);
    }

    private static void Portal(string name, InfoSede sede, bool metaClassroom, string title)
    {
        var portal = Go(name);
        // The logo sprite is named after the venue's bundleName plus " logo". With no venue,
        // tested by Unity's null check, it is plainly "logo".
        Add<PortalToLevel>(portal, "levelInfoSede", sede, "levelLogoSprite", new Sprite(sede ? sede.bundleName + " logo" : "logo"),
            "metaClassroom", metaClassroom, "levelTitleText", Text(portal, "Title", title), "levelLogoImage", Add<Image>(Go("Logo", portal)));
    }

    private static void Scrollbar(GameObject parent)
    {
        // Scrollbar is added before ScrollbarInfos, which requires it.
        var scrollbar = Add<Scrollbar>(Go("Scrollbar", parent), "direction", UnityEngine.UI.Scrollbar.Direction.BottomToTop);
        scrollbar.gameObject.AddComponent<ScrollbarInfos>();
    }

    /// <summary>
    /// Under a parent, an existing child with the same name is reused, so repeated calls return one
    /// object. Root objects are always new. A reused object still gets the parent and active state
    /// passed in, so passing false hides it again.
    /// </summary>
    private static GameObject Go(string name, GameObject parent = null, bool active = true)
    {
        var go = parent?.transform.Find(name)?.gameObject ?? new GameObject(name);
        go.transform.SetParent(parent?.transform);
        go.SetActive(active);
        return go;
    }

    private static RectTransform Rect(string name, GameObject parent) => Go(name, parent).AddComponent<RectTransform>();

    /// <summary>
    /// Text is written straight into the TextMeshPro serialized m_text field.
    /// </summary>
    private static TMP_Text Text(GameObject parent, string name, string text) => Add<TextMeshProUGUI>(Go(name, parent), "m_text", text);

    private static Button Button(GameObject parent, string name, UnityAction onClick)
    {
        var button = Add<Button>(Go(name, parent));
        button.onClick.AddListener(onClick);
        return button;
    }

    /// <summary>
    /// The component is added first, then its fields are set in pairs.
    /// </summary>
    private static T Add<T>(GameObject go, params object[] fields) where T : Component => Set(go.AddComponent<T>(), fields);

    /// <summary>Sets serialized fields by name, as the inspector does: private, inherited and backing fields too.</summary>
    private static T Set<T>(T target, params object[] fields)
    {
        // Fields are set in name and value pairs, so an odd count runs past the array end. For
        // each name the search starts at the most derived type and walks up through the base
        // types, checking each level's own fields and then an auto-property backing field. For
        // example, "IsMine" also matches "<IsMine>k__BackingField". No match throws
        // MissingFieldException, which Host's catch does not list.
        for (var i = 0; i < fields.Length; i += 2)
        {
            var name = (string)fields[i];
            FieldInfo field = null;
            for (var t = target.GetType(); t is not null && field is null; t = t.BaseType)
                field = t.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        ?? t.GetField($"<{name}>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
            (field ?? throw new MissingFieldException(target.GetType().Name, name)).SetValue(target, fields[i + 1]);
        }
        return target;
    }
}
