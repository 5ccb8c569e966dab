/*
 * Runs a chat panel for an NPC that the local player opens by pressing the interaction key inside
 * its trigger. Opening the panel shows it, switches to the bot camera, freezes player controls and
 * forces the player's mic mute state; closing reverses this and clears the chat. Speech
 * recognition events write interim and final transcripts into one client chat line, replacing the
 * previous partial text in place. A final transcript starts a spinning loading icon and blocks
 * recording. Streamed reply chunks are appended to a single bot line until the end event resets
 * that state and stops the spinner.
 */
using NormelorUtility;
using ChatGptNpc;
using ExitGames.Client.Photon;
using Google.Cloud.Speech.V1;
using MetaversePack.Runtime;
using Photon.Pun;
using PlayerController;
using System;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public sealed class ChatBotNpcInteractions : ChatBotNpc
{
    [Header("Inherit")] 
    [Header("Other")]
    [SerializeField] private CanvasGroup canvasGroup;
    [SerializeField, Tooltip("Solo per PC")] 
    private CanvasGroup hintButtonCG;
    [SerializeField] private Camera botCamera;
    [SerializeField] private TMP_Text chatHistory;
    
    [Header("Record Text")]
    [SerializeField] private GameObject startRecText;
    [SerializeField] private GameObject endRecText;

    [SerializeField] private Animator loadingButtonAnimator;
    private bool menuOpen = false;

    private bool _recording;
    /// <summary>
    /// The setter calls StartRecording or StopRecording before storing the value, so setting false
    /// when already false still calls StopRecording and resets the labels; it also swaps which of
    /// the start and end labels is visible.
    /// </summary>
    private bool recording
    {
        get => _recording;
        set
        {
            if (value)
            {
                StartRecording();
                startRecText.SetActive(false);
                endRecText.SetActive(true);
            }
            else
            {
                StopRecording();
                startRecText.SetActive(true);
                endRecText.SetActive(false);
            }
            _recording = value;
        }
    }

    /// <summary>
    /// True from the first reply chunk until the end event, and decides whether OnChatGptResult
    /// appends to the current line or creates a new bot line.
    /// </summary>
    private bool botReplyStarted;

    /// <summary>
    /// Holds the last transcript written into chatLine for the current utterance; null or empty
    /// means no client line exists yet for it, so the next result creates one.
    /// </summary>
    private string speechToTextResult;

    private GameObject chatLinePrefab;
    private Transform chatContentContainerTrans;
    /// <summary>
    /// Shared by the speech and reply handlers: it is whichever line was created most recently,
    /// client or bot.
    /// </summary>
    private ChatGptUILine chatLine;

    [SerializeField] private Image micImage;

    private IEnumerator loadingAnimation;
    /// <summary>
    /// Set when a final transcript arrives and cleared when the reply ends; while true,
    /// StartStopRecordButton ignores input.
    /// </summary>
    private bool animationLoading = false;

    /// <summary>
    /// Starts with the panel hidden and the bot camera off. It caches the content transform of the
    /// first child ScrollRect, where chat lines are parented, and loads the "Chat line" prefab from
    /// Resources.
    /// </summary>
    protected override void Start()
    {
        base.Start();
        botCamera.enabled = false;
        SetCanvasGroup(canvasGroup, false);
        
        chatContentContainerTrans = this.GetComponentInChildren<ScrollRect>().content.transform;
        chatLinePrefab = Resources.Load("Chat line") as GameObject;
        
        ButtonHintManager.instance.SubscribeToEvent(hintButtonCG.gameObject);
        hintButtonCG.FadeCanvasGroup(0f, .1f, mono: this);
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        VoiceManager.MicrofoneUsed += SetMicrophone;
        speechRecognition.StreamingRecognitionStartedEvent += SpeechRecognitionStarted;
        speechRecognition.StreamingRecognitionEndedEvent += SpeechRecognitionEnded;
        speechRecognition.FinalResultDetectedEvent += GetSpeechToTextResult;
        speechRecognition.InterimResultDetectedEvent += GetInterimSpeechResult;
        chatGptHandler.onResponseSuccess += OnChatGptResult;
        chatGptHandler.onResponseEnd += OnChatGptEndResult;
        SpeechQueueEmpty += OnSpeechQueueEmpty;
    }

    /// <summary>
    /// Removes the same handlers added in OnEnable, so a disabled NPC no longer reacts to speech,
    /// reply or microphone events.
    /// </summary>
    protected override void OnDisable()
    {
        VoiceManager.MicrofoneUsed -= SetMicrophone;
        speechRecognition.StreamingRecognitionStartedEvent -= SpeechRecognitionStarted;
        speechRecognition.StreamingRecognitionEndedEvent -= SpeechRecognitionEnded;
        speechRecognition.FinalResultDetectedEvent -= GetSpeechToTextResult;
        speechRecognition.InterimResultDetectedEvent -= GetInterimSpeechResult;
        chatGptHandler.onResponseSuccess -= OnChatGptResult;
        chatGptHandler.onResponseEnd -= OnChatGptEndResult;
        SpeechQueueEmpty -= OnSpeechQueueEmpty;
        base.OnDisable();
    }

    private void OnTriggerEnter(Collider other)
    {
        // Only the local player's avatar arms the interaction, so remote avatars entering the
        // trigger do nothing, nor does a collider without a PhotonView.
        if (other.TryGetComponent(out PhotonView view) && view.IsMine)
        {
            hintButtonCG.FadeCanvasGroup(1f, 0.2f, this);
            InteractionManager.ActivateInteraction += OpenBotMenu;
        }
    }

    /// <summary>
    /// Unsubscribing here means the interaction key stops opening this menu once the local avatar
    /// leaves the trigger.
    /// </summary>
    private void OnTriggerExit(Collider other)
    {
        if (other.TryGetComponent(out PhotonView view) && view.IsMine)
        {
            hintButtonCG.FadeCanvasGroup(0f, 0.2f, this);
            InteractionManager.ActivateInteraction -= OpenBotMenu;
        }
    }

    private void OpenBotMenu() =>
        StartCoroutine(menuControl());

    public void OpenCloseMenu()
    {
        OpenBotMenu();
    }
    
    public void StartStopRecordButton(bool value)
    {
        if (animationLoading)
            return;
        recording = value;
    }

    private void OnSpeechQueueEmpty()
    {
    }
    
    /// <summary>
    /// When a new recognition stream starts, trailing whitespace is trimmed from the current line.
    /// </summary>
    private void SpeechRecognitionStarted()
    {
        if (chatLine)
        {
            chatLine.SetTextContent(chatLine.GetTextContent().Trim());
        }
    }

    private void SpeechRecognitionEnded()
    {
        recording = false;
    }
    
    /// <summary>
    /// An empty interim result before any partial text is skipped, so no blank line appears. For
    /// example, if the line holds "hi" and the previous partial was "hi", then an interim "hi
    /// there" is found at index 0, "hi" is removed, and "hi there" is inserted. If the previous
    /// partial is not found, the line stays unchanged, but the partial is still updated.
    /// </summary>
    private void GetInterimSpeechResult(SpeechRecognitionAlternative interimResult)
    {
        if (string.IsNullOrEmpty(interimResult.Transcript.Trim()) && string.IsNullOrEmpty(speechToTextResult))
        {
            return;
        }
        
        if (string.IsNullOrEmpty(speechToTextResult))
        {
            chatLine = Instantiate(chatLinePrefab, chatContentContainerTrans).GetComponent<ChatGptUILine>();
            chatLine.SetLineType(ChatGptUILine.ChatGptLineType.Client);
            chatLine.SetTextContent(interimResult.Transcript);
        }
        else
        {
            // Ordinal LastIndexOf targets the newest occurrence, so earlier identical words in the
            // line are left untouched.
            int index = chatLine.GetTextContent().LastIndexOf(speechToTextResult, StringComparison.Ordinal);
            if (index > -1)
            {
                string txt = chatLine.GetTextContent().Remove(index, speechToTextResult.Length);
                chatLine.SetTextContent(txt.Insert(index, interimResult.Transcript));
            }
        }

        speechToTextResult = interimResult.Transcript;
    }
   
    /// <summary>
    /// Blank final results are ignored. Otherwise the partial text is replaced as in the interim
    /// handler, and the partial is cleared so the next utterance gets a new line.
    /// </summary>
    private void GetSpeechToTextResult(SpeechRecognitionAlternative result)
    {
        if (string.IsNullOrEmpty(result.Transcript.Trim()))
        {
           return;
        }
        
        if (string.IsNullOrEmpty(speechToTextResult))
        {
            chatLine = Instantiate(chatLinePrefab, chatContentContainerTrans).GetComponent<ChatGptUILine>();
            chatLine.SetLineType(ChatGptUILine.ChatGptLineType.Client);
            chatLine.SetTextContent(result.Transcript);
        }
        else
        {
            int index = chatLine.GetTextContent().LastIndexOf(speechToTextResult, StringComparison.Ordinal);
            if (index > -1)
            {
                string txt = chatLine.GetTextContent().Remove(index, speechToTextResult.Length);
                chatLine.SetTextContent(txt.Insert(index, result.Transcript));
            }
        }
        
        speechToTextResult = null;
        loadingButtonAnimator.SetTrigger("StartAnim");
        animationLoading = true;
        // An alpha of 0 fades the mic icon out over 0.4 seconds while the spinner runs.
        micImage.CrossFadeColor(new Color(255, 255, 255, 0), 0.4f, true, true);
        loadingAnimation = LoadingAnimation();
        StartCoroutine(loadingAnimation);
    }

    /// <summary>
    /// Loops forever, rotating the icon 10 degrees per second around the world Z axis, until
    /// OnChatGptEndResult stops it.
    /// </summary>
    private IEnumerator LoadingAnimation()
    {
        Transform loadingTrans = loadingButtonAnimator.transform;
        while (true)
        {
            loadingTrans.Rotate(new Vector3(0f, 0f, 1f), Time.deltaTime * 10f, Space.World);
            yield return null;
        }
    }

    /// <summary>
    /// The first chunk of a reply creates a bot line; later chunks are appended to it until the end
    /// event clears botReplyStarted.
    /// </summary>
    private void OnChatGptResult(string result)
    {
        if (botReplyStarted)
        {
            chatLine.SetTextContent(chatLine.GetTextContent() + result);
        }
        else
        {
            chatLine = Instantiate(chatLinePrefab, chatContentContainerTrans).GetComponent<ChatGptUILine>();
            chatLine.SetLineType(ChatGptUILine.ChatGptLineType.Bot);
            chatLine.SetTextContent(result);
            botReplyStarted = true;
        }
    }
    
    /// <summary>
    /// Resets the reply flag so the next reply gets its own line, fades the mic icon back in, stops
    /// the spinner and puts its rotation back to identity.
    /// </summary>
    private void OnChatGptEndResult()
    {
        botReplyStarted = false;
        loadingButtonAnimator.SetTrigger("EndAnim");
        micImage.CrossFadeColor(new Color(255, 255, 255, 1), 0.4f, true, true);
        try
        {
            StopCoroutine(loadingAnimation);
            animationLoading = false;
        }
        catch (NullReferenceException) { }
        
        loadingButtonAnimator.transform.localRotation = Quaternion.identity;
    }

    /// <summary>
    /// Setting alpha, raycast blocking and interactivity together hides the group and keeps it from
    /// taking clicks.
    /// </summary>
    private void SetCanvasGroup(CanvasGroup cg, bool enable)
    {
        cg.alpha = enable ? 1 : 0;
        cg.blocksRaycasts = enable;
        cg.interactable = enable;
    }

    /// <summary>
    /// Any recording in progress is stopped before the recognizer switches to the new device.
    /// </summary>
    private void SetMicrophone(string mic)
    {
        recording = false;
        speechRecognition.SetMicrophoneDevice(mic);
    }

    /// <summary>
    /// Toggles on menuOpen, which is flipped only at the end, after the waits. While the menu is
    /// open, the close event calls OpenBotMenu to close it; while it is closed, the activate event
    /// does, and each branch swaps those subscriptions.
    /// </summary>
    private IEnumerator menuControl()
    {
        if (menuOpen)
        {
            StopAnswer();
            SetCanvasGroup(canvasGroup, false);
            botCamera.enabled = false;
            recording = false;
            InGameMenu.OnSwitchHUD?.Invoke(true);
            // Control changes wait until a local player instance exists, plus one end of frame.
            while (!Player_ITSTour.localPlayerInstance)
            {
                yield return null;
            }
            yield return new WaitForEndOfFrame();
            InteractionManager.interactionActive = false;
            Player_ITSTour.localPlayerInstance.ToggleControls(true);
            Player_ITSTour.localPlayerInstance.forceMicMuteState = false;
            InteractionManager.ActivateInteraction += OpenBotMenu;
            try { InteractionManager.CloseActiveInteraction -= OpenBotMenu; }
            catch (NullReferenceException e) { Debug.LogError(e); }
            // Closing clears the chat history and the partial transcript, so every visit starts empty.
            speechToTextResult = null;
            // Destroying every child of the content container removes all chat lines.
            foreach (Transform t in chatContentContainerTrans)
            {
                Destroy(t.gameObject);
            }
        }
        else
        {
            SetCanvasGroup(canvasGroup, true);
            botCamera.enabled = true;
            InGameMenu.OnSwitchHUD?.Invoke(false);
            while (!Player_ITSTour.localPlayerInstance)
            {
                yield return null;
            }
            yield return new WaitForEndOfFrame();
            Player_ITSTour.localPlayerInstance.ToggleControls(false);
            Player_ITSTour.localPlayerInstance.forceMicMuteState = true;
            InteractionManager.interactionActive = true;
            try { InteractionManager.ActivateInteraction -= OpenBotMenu; }
            catch (NullReferenceException e) { Debug.LogError(e); }
            InteractionManager.CloseActiveInteraction += OpenBotMenu;
        }
        menuOpen = !menuOpen;
    }
}
