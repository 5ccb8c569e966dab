/*
 * Exercises the chat guide in a hub scene: opening the chat with Interact, spoken questions
 * turning into "Tu:" lines, streamed answers turning into "Sofia:" lines and audio clips, and the
 * cutting of answers into a speech queue. Error paths are covered too: token limits, an
 * unreachable chat server or payload URL, failed synthesis and missing microphones. The helpers
 * read chat lines back from the UI and script speaking and waiting. Some tests reach private
 * members through reflection, and shared state they change (PATH, the microphone list) is restored
 * in finally blocks.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ChatGptNpc;
using MetaversePack.Runtime;
using PlayerController;
using UnityEngine;
using Xunit;

public class GuideTests
{
    private static ChatBotNpcInteractions Npc => Play.Get<ChatBotNpcInteractions>("Guide");

    /// <summary>
    /// Each line is read as its first child's text, the speaker label, followed by the line's
    /// content, giving strings such as "Tu:Ciao".
    /// </summary>
    private static string[] Lines() => Host.Find("Guide/Chat/Scroll/Content").GetComponentsInChildren<ChatGptUILine>()
        .Select(l => l.transform.GetChild(0).GetComponent<TMPro.TMP_Text>().text + l.GetTextContent()).ToArray();

    /// <summary>
    /// Opens the chat by entering the guide's area and pressing and releasing Interact.
    /// </summary>
    private static void OpenChat() => Play.Do("enter Guide", "press UI/Interact", "release UI/Interact", "wait 0.1");

    /// <summary>
    /// Presses record, speaks the question and waits 8 s, enough for the answer and its speech in
    /// these tests.
    /// </summary>
    private static void Ask(string question) => Play.Do("click Guide/Chat/Record", $"say {question}", "wait 8");

    [Fact]
    public void GuideHearsAQuestionAndSpeaksTheStreamedAnswer()
    {
        Scene.Hub();
        OpenChat();
        // An open chat is fully visible, hides the HUD, takes controls away and forces the
        // microphone mute state.
        Assert.Equal(1f, Play.Get<CanvasGroup>("Guide/Chat").alpha);
        Assert.False(Host.Find("Canvas/HUD").activeSelf);
        Assert.False(Player_ITSTour.localPlayerInstance.controlsEnabled);
        Assert.True(Player_ITSTour.localPlayerInstance.forceMicMuteState);
        var audio = Play.Get<AudioSource>("Guide");
        var clips = new List<AudioClip>();
        Play.Do("click Guide/Chat/Record", "say Dove si trova la biblioteca?");
        // Frames are stepped one at a time to catch every clip change: each new clip must arrive
        // only while the source is silent, so phrases never cut each other off.
        for (var frame = 0; frame < 500; frame++)
        {
            var wasPlaying = audio.isPlaying;
            var clip = audio.clip;
            EngineHost.Frame();
            if (audio.clip && audio.clip != clip)
            {
                Assert.False(wasPlaying);
                clips.Add(audio.clip);
            }
        }
        // The answer repeats the question with its question mark turned into a full stop.
        Assert.Equal(new[] { "Tu:Dove si trova la biblioteca?", "Sofia:Hai chiesto: Dove si trova la biblioteca. Sono Sofia, la guida di questa sede. Ti rispondo volentieri, chiedimi pure altro!\n" }, Lines());
        // At least two phrases were spoken, each clip longer than 0.3 s.
        Assert.True(clips.Count >= 2 && clips.All(c => c.length > 0.3f));
        Ask("E la mensa?");
        Assert.Equal(4, Lines().Length);
        Assert.StartsWith("Sofia:Hai chiesto: E la mensa.", Lines()[3]);
        // Pressing Interact again closes the chat: the lines are cleared, the chat is hidden,
        // controls and HUD come back, and nothing was logged as an error.
        Play.Do("press UI/Interact", "release UI/Interact", "wait 0.1");
        Assert.Empty(Lines());
        Assert.Equal(0f, Play.Get<CanvasGroup>("Guide/Chat").alpha);
        Assert.True(Player_ITSTour.localPlayerInstance.controlsEnabled);
        Assert.True(Host.Find("Canvas/HUD").activeSelf);
        Assert.Empty(EngineHost.Errors);
    }

    [Fact]
    public void InterimResultsReplaceThePartialTextAndBlankOnesAreIgnored()
    {
        Scene.Hub();
        OpenChat();
        Play.Do("click Guide/Chat/Record", "say Dove si trova", "wait 0.4");
        // The interim result after 0.4 s and the fuller one after 0.6 s replace each other in the
        // same line instead of adding lines.
        Assert.Equal(new[] { "Tu:Dove si" }, Lines());
        Play.Do("wait 0.2");
        Assert.Equal(new[] { "Tu:Dove si trova" }, Lines());
        // A blank utterance must add no line and leave the answer text empty.
        Play.Do("wait 6", "click Guide/Chat/Record", "say    ", "wait 3");
        Assert.Equal(2, Lines().Length);
        Assert.True(string.IsNullOrEmpty(Play.Get<TMPro.TMP_Text>("Guide/Chat/Answer").text));
        // Closing the chat while recording and opening it again must start a fresh list, with the
        // next question as its first line.
        Play.Do("click Guide/Chat/Record", "say Dove si trova", "wait 0.4", "press UI/Interact", "release UI/Interact", "wait 0.1");
        Play.Do("press UI/Interact", "release UI/Interact", "wait 0.1");
        Ask("Ciao");
        Assert.Equal("Tu:Ciao", Lines()[0]);
    }

    [Fact]
    public void StreamsEndingWithoutAStopChunkEndTheReplyAndSpeakWhatCame()
    {
        Play.Start();
        // The limit is set on the loaded config before login. The reply then stops after "la"
        // without a stop chunk, is closed with a newline and is still spoken.
        Resources.Load<ChatGptConfig>("ChatBotConfig").maxTokens = 6;
        Play.Login();
        OpenChat();
        Ask("Dove si trova la biblioteca?");
        Assert.Equal("Sofia:Hai chiesto: Dove si trova la\n", Lines()[1]);
        Assert.True(Play.Get<AudioSource>("Guide").clip);
        var errors = new List<string>();
        ChatGptHandler.Instance.onResponseError += errors.Add;
        // With the chat server unreachable, exactly one error is reported, and recording can still
        // be started afterwards.
        Servers.Registry.ChatServerReachable = false;
        Ask("E la mensa?");
        Assert.Single(errors);
        Play.Do("click Guide/Chat/Record");
        Assert.True(Play.Get<FrostweepGames.Plugins.GoogleCloud.StreamingSpeechRecognition.GCStreamingSpeechRecognition>("Guide").IsRecording);
    }

    [Fact]
    public void MarkupCharactersAreSpokenAndAFailedPhraseDoesNotStallTheQueue()
    {
        Scene.Hub();
        OpenChat();
        var failures = 0;
        Play.Get<FrostweepGames.Plugins.GoogleCloud.TextToSpeech.GCTextToSpeech>("Guide").SynthesizeFailedEvent += (_, _) => failures++;
        Ask("Sale & pepe?");
        // The & in the question must not make synthesis fail.
        Assert.Equal(0, failures);
        var path = System.Environment.GetEnvironmentVariable("PATH");
        // An empty PATH is expected to make synthesis fail; it is restored in finally so later
        // tests are unaffected.
        System.Environment.SetEnvironmentVariable("PATH", "");
        try { Ask("Ciao"); }
        finally { System.Environment.SetEnvironmentVariable("PATH", path); }
        Assert.NotEqual(0, failures);
        // After the failed phrase, the next answer must still produce a clip, so the queue has not
        // stalled.
        Ask("E la mensa?");
        Assert.True(Play.Get<AudioSource>("Guide").clip);
    }

    [Fact]
    public void GuideWorksOnAMachineWithoutMicrophones()
    {
        var microphones = FrostweepGames.Plugins.GoogleCloud.StreamingSpeechRecognition.GCStreamingSpeechRecognition.Microphones;
        var all = microphones.ToArray();
        // The shared microphone list is emptied for this test only and refilled in finally, even
        // if opening the chat throws.
        microphones.Clear();
        try
        {
            Scene.Hub();
            OpenChat();
        }
        finally { microphones.AddRange(all); }
        Assert.Equal(1f, Play.Get<CanvasGroup>("Guide/Chat").alpha);
        Assert.Empty(EngineHost.Errors);
    }

    [Fact]
    public void AnswersAreCutIntoPhrasesAtSentenceEndsTheTokenLimitAndTheEnd()
    {
        Scene.Hub();
        var npc = Npc;
        var feed = typeof(ChatBotNpc).GetMethod("GetChatGptResult", BindingFlags.NonPublic | BindingFlags.Instance);
        // The phrase limit is set to 3. The expected queue shows three cuts: "Ciao." closes at its
        // full stop, " Uno due" is cut next, and the rest closes at the newline.
        typeof(ChatBotNpc).GetField("cutPhrases", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(npc, 3);
        npc.StopAnswer();
        var queue = (List<string>)typeof(ChatBotNpc).GetField("speechQueue", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(npc);
        foreach (var token in new[] { "Ciao.", " Uno", " due", " tre", " quattro", " cinque", "\n" }) feed.Invoke(npc, new object[] { token });
        Assert.Equal(new[] { "Ciao.", " Uno due", " tre quattro cinque" }, queue);
    }

    [Fact]
    public void PayloadKeepsTheAssetMessagesAndAddsTheQuestionLast()
    {
        var config = Resources.Load<ChatGptConfig>("ChatBotConfig");
        var asset = new[] { new PayloadMessage(PayloadMessage.RoleType.system, "Sei Sofia") };
        var payload = new PayloadPackage("model", asset, config);
        payload.AddMessage(new PayloadMessage(PayloadMessage.RoleType.user, "Ciao"));
        Assert.Equal(new[] { "system:Sei Sofia", "user:Ciao" }, payload.messages.Select(m => m.role + ":" + m.content));
        // Adding the question must not change the array passed in, which keeps its single system
        // message.
        Assert.Single(asset);
        Assert.True(payload.stream);
    }

    [Fact]
    public void UnreachablePayloadUrlFallsBackToTheAsset()
    {
        Scene.Hub();
        // The payload URL points at a host that cannot be reached; the answer must still come,
        // built from the asset's messages.
        typeof(ChatGptHandler).GetField("initialChatGptPayloadUrl", BindingFlags.NonPublic | BindingFlags.Instance)
            .SetValue(ChatGptHandler.Instance, "https://payloads.example/guide.json");
        OpenChat();
        Ask("Dove sono?");
        Assert.StartsWith("Sofia:Hai chiesto: Dove sono.", Lines()[1]);
    }

    [Fact]
    public void NonStreamedAnswerComesAsSsmlOrAsAnApology()
    {
        Play.Start();
        // With streaming off, the whole answer arrives at once, wrapped in speak tags.
        Resources.Load<ChatGptConfig>("ChatBotConfig").stream = false;
        Play.Login();
        OpenChat();
        ChatGptHandler.Instance.SendQuestion("Chi sei?");
        Play.Do("wait 0.5");
        Assert.Equal("Sofia:<speak>Hai chiesto: Chi sei. Sono Sofia, la guida di questa sede. Ti rispondo volentieri, chiedimi pure altro!</speak>", Lines()[0]);
        // A blank question appends the apology to the same answer line instead of starting a new
        // one.
        ChatGptHandler.Instance.SendQuestion(" ");
        Play.Do("wait 0.5");
        Assert.Equal("Sofia:<speak>Hai chiesto: Chi sei. Sono Sofia, la guida di questa sede. Ti rispondo volentieri, chiedimi pure altro!</speak>Mi dispiace, non posso rispondere a questa domanda", Lines()[0]);
    }

    [Fact]
    public void SpeechQueueEmptyIsRaisedOnceAnAnswerIsSpoken()
    {
        Scene.Hub();
        var raised = 0;
        Npc.SpeechQueueEmpty += () => raised++;
        OpenChat();
        Ask("Ciao");
        Play.Do("wait 5");
        // The event is raised once for the whole spoken answer, not once per phrase.
        Assert.Equal(1, raised);
    }

    [Fact]
    public void ChangingTheMicrophoneStopsRecordingAndMovesTheRecognizer()
    {
        Scene.Hub();
        OpenChat();
        Play.Do("click Guide/Chat/Record");
        var recognizer = Play.Get<FrostweepGames.Plugins.GoogleCloud.StreamingSpeechRecognition.GCStreamingSpeechRecognition>("Guide");
        Assert.True(recognizer.IsRecording);
        // Picking another microphone stops recording, moves the recognizer to that device and
        // shows the start button again.
        Play.Do("click Canvas/Microphones/Headset microphone", "wait 0.1");
        Assert.False(recognizer.IsRecording);
        Assert.Equal("Headset microphone", recognizer.microphoneDevice);
        Assert.True(Host.Find("Guide/Chat/Record/StartRec").activeSelf);
    }
}
