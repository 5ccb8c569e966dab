/*
 * Runs a spoken conversation loop for an NPC: a final speech transcript stops recording and is
 * sent as a question to ChatGptHandler, whose streamed tokens are appended to a text field and cut
 * into phrases. Phrases wait in speechQueue, and the PlaySpeechQueue coroutine sends them one at a
 * time to text-to-speech, playing each returned clip before taking the next. The three services
 * are reached through their static Instance fields and wired by events in OnEnable, so they must
 * exist before this component is enabled. StartRecording and StopAnswer reset the cut state and
 * drop queued phrases, and SpeechQueueEmpty signals when queue and playback have both finished.
 */
using FrostweepGames.Plugins.GoogleCloud.StreamingSpeechRecognition;
using FrostweepGames.Plugins.GoogleCloud.TextToSpeech;
using Google.Cloud.Speech.V1;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

namespace ChatGptNpc
{
    /// <summary>
    /// RequireComponent adds the three service components to the same GameObject, yet the code
    /// reaches them through their static Instance fields rather than GetComponent.
    /// </summary>
    [RequireComponent(typeof(GCStreamingSpeechRecognition))]
    [RequireComponent(typeof(ChatGptHandler))]
    [RequireComponent(typeof(GCTextToSpeech))]
    [DefaultExecutionOrder(100)]
    public class ChatBotNpc : MonoBehaviour
    {
        private AudioSource speechAudioSource;
        [Header("SpeechToText")]
        [SerializeField]
        [Tooltip("Separe le parole con la virgola")]
        [TextArea(5, 5)]
        private string speechRecognitionContextWords;
        [SerializeField] private TMP_Text speechResultText;
        protected GCStreamingSpeechRecognition speechRecognition;
        /// <summary>
        /// Built in Start with one context per comma-separated word, each holding that single
        /// phrase, and handed to the recognizer on every StartRecording.
        /// </summary>
        private SpeechContext[] speechContext;

        [Header("ChatGpt")] [SerializeField] private TMP_Text totalText;
        protected ChatGptHandler chatGptHandler;

        protected GCTextToSpeech textToSpeech;
        [Header("TextToSpeech")]
        [SerializeField] private FrostweepGames.Plugins.GoogleCloud.TextToSpeech.Enumerators.SsmlVoiceGender ttsVoiceGender;
        [SerializeField] private string ttsLanguageCode;
        [SerializeField] private string ttsName;
        [SerializeField] [Range(0.25f, 4)] private float speakingRate = 1f;
        [SerializeField]
        [Tooltip("Taglia le frasi se sono più lunghe di * token. Viene applicato solo alla prima frase.")]
        [Range(0, 40)]
        private int cutPhrases;

        private Voice currentVoice;
        protected List<string> speechQueue;
        /// <summary>
        /// One iterator object is reused for the playback loop; starting it again resumes it where
        /// it paused instead of starting over, so its local queueEmpty flag survives.
        /// </summary>
        private IEnumerator playSpeechQueue;
        /// <summary>
        /// Set from a synthesize request until its success or failure callback; the queue loop
        /// sends nothing while it is set, so only one request is in flight.
        /// </summary>
        private bool sendingSpeechRequest;

        // Position of the last cut phrase in the answer
        private int lastPhraseIndex = 0;
        /// <summary>
        /// Set by the first played clip; after that, tokens are no longer counted and only sentence
        /// breaks cut phrases. Cleared by StopAnswer.
        /// </summary>
        private bool firstAudioPlayed = false;
        private int tokenCounter;

        /// <summary>
        /// Raised by PlaySpeechQueue once each time the queue has drained and the last clip has
        /// stopped playing.
        /// </summary>
        public event Action SpeechQueueEmpty;

        protected virtual void Start()
        {
            // Empty entries are dropped, so "a,,b" yields two contexts; words are not trimmed, so
            // a space after a comma stays in the phrase.
            var contextWords = speechRecognitionContextWords.Split(",",
                StringSplitOptions.RemoveEmptyEntries);
            speechContext = new SpeechContext[contextWords.Length];

            for (var i = 0; i < contextWords.Length; i++)
            {
                speechContext[i] = new SpeechContext();
                speechContext[i].Phrases.Add(contextWords[i]);
            }

            speechAudioSource = GetComponent<AudioSource>();
            currentVoice = new Voice
            {
                languageCodes = new[] { ttsLanguageCode },
                name = ttsName,
                ssmlGender = ttsVoiceGender
            };
            // Uses speechRecognition, which OnEnable has already assigned because OnEnable runs
            // before Start.
            RefreshMicsButtonOnClickHandler();
            // Only created here; the loop is first started by GetSpeechToTextResult, after
            // speechQueue has been given a list.
            playSpeechQueue = PlaySpeechQueue();
        }

        protected virtual void OnEnable()
        {
            // These Instance fields must already be set the first time this component is enabled,
            // or the subscriptions below throw.
            speechRecognition = GCStreamingSpeechRecognition.Instance;
            chatGptHandler = ChatGptHandler.Instance;
            textToSpeech = GCTextToSpeech.Instance;

            speechRecognition.StreamingRecognitionStartedEvent += SpeechRecognitionStarted;
            speechRecognition.StreamingRecognitionEndedEvent += SpeechRecognitionEnded;
            speechRecognition.StreamingRecognitionFailedEvent += SpeechRecognitionError;
            speechRecognition.FinalResultDetectedEvent += GetSpeechToTextResult;
            speechRecognition.InterimResultDetectedEvent += GetInterimSpeechResult;
            chatGptHandler.onResponseSuccess += GetChatGptResult;
            chatGptHandler.onResponseError += GetChatGptError;
            textToSpeech.SynthesizeSuccessEvent +=
                GetVoiceResult;
            textToSpeech.SynthesizeFailedEvent += GetVoiceError;
        }

        /// <summary>
        /// Removes every handler added in OnEnable, so a disabled NPC stops reacting to the shared
        /// singletons.
        /// </summary>
        protected virtual void OnDisable()
        {
            speechRecognition.StreamingRecognitionStartedEvent -= SpeechRecognitionStarted;
            speechRecognition.StreamingRecognitionEndedEvent -= SpeechRecognitionEnded;
            speechRecognition.StreamingRecognitionFailedEvent -= SpeechRecognitionError;
            speechRecognition.FinalResultDetectedEvent -= GetSpeechToTextResult;
            speechRecognition.InterimResultDetectedEvent -= GetInterimSpeechResult;
            chatGptHandler.onResponseSuccess -= GetChatGptResult;
            chatGptHandler.onResponseError -= GetChatGptError;
            textToSpeech.SynthesizeSuccessEvent -=
                GetVoiceResult;
            textToSpeech.SynthesizeFailedEvent -= GetVoiceError;
        }

        public void StartRecording()
        {
            chatGptHandler.StopAnswer();
            StopAnswer();
            // The recognition language is fixed to Italian here, whatever ttsLanguageCode is set
            // to.
            speechRecognition.config.recognitionSettings.languageCode = FrostweepGames.Plugins.GoogleCloud.StreamingSpeechRecognition.Enumerators.LanguageCode.it_IT;
            speechRecognition.config.recognitionSettings.speechContexts = speechContext;
            speechRecognition.StartStreamingRecognition(speechRecognition.config.recognitionSettings);
        }

        public void StopRecording()
        {
            StartCoroutine(StopRecordingRoutine());
        }

        protected virtual void SpeechRecognitionStarted()
        {
        }

        protected virtual void SpeechRecognitionEnded()
        {
        }


        private void Update()
        {
        }

        private void SpeechRecognitionError(string error)
        {
        }

        private IEnumerator StopRecordingRoutine()
        {
            yield return speechRecognition.StopStreamingRecognition();
        }

        private void GetInterimSpeechResult(SpeechRecognitionAlternative result)
        {
            if (speechResultText)
            {
                speechResultText.text = result.Transcript;
            }
        }

        private void GetSpeechToTextResult(SpeechRecognitionAlternative finalResult)
        {
            // Blank or whitespace-only transcripts are ignored, and recording is left running.
            if (string.IsNullOrEmpty(finalResult.Transcript.Trim()))
            {
                return;
            }

            if (speechResultText)
            {
                speechResultText.text = finalResult.Transcript;
            }

            StartCoroutine(StopRecordingRoutine());
            // Stops the loop, gives it a new empty queue and clears the clip, then resumes the
            // same iterator, so phrases left from an earlier answer are dropped.
            StopCoroutine(playSpeechQueue);
            speechQueue = new List<string>();
            speechAudioSource.clip = null;
            StartCoroutine(playSpeechQueue);
            // Answer tokens come back later, one per call, through GetChatGptResult.
            chatGptHandler.SendQuestion(finalResult.Transcript);
        }


        private void RefreshMicsButtonOnClickHandler()
        {
            speechRecognition.RequestMicrophonePermission();
            // With no microphone present, no device is set.
            var microphones = speechRecognition.GetMicrophoneDevices();
            // With several devices, the first in the list is used.
            if (microphones.Length > 0)
                speechRecognition.SetMicrophoneDevice(microphones[0]);
        }

        private void GetChatGptResult(string result)
        {
            if (string.IsNullOrEmpty(result))
            {
                return;
            }

            // Counts tokens only until the first clip has played, for the early cut below.
            if (!firstAudioPlayed)
            {
                tokenCounter++;
            }

            // If there is a forced cut (autonomously generated by chat GPT)
            if (result.Contains("\n") || result.Contains(". ") ||
                (result.StartsWith(" ") && totalText.text.EndsWith(".")))
            {
                // The phrase is the text shown since the last cut, without the current token,
                // which is appended only afterwards. Example: shown text "Ciao." with
                // lastPhraseIndex 0 and token " come" gives phrase "Ciao." and lastPhraseIndex 5.
                // The "\n" that ChatGptHandler sends at the end of a stream takes this branch and
                // flushes the remaining text.
                var phrase = totalText.text.Substring(lastPhraseIndex);
                lastPhraseIndex += phrase.Length;
                AddTextToQueue(phrase);
            }
            else if (!firstAudioPlayed && cutPhrases > 0 && tokenCounter > cutPhrases)
            {
                // Cuts only at a word boundary. Example with cutPhrases 3: a fourth token "mondo "
                // ends with a space, so the pending text plus "mondo " is queued and
                // lastPhraseIndex moves past that token; a token " mondo" is left out and starts
                // the next phrase.
                if (result.StartsWith(" ") || result.EndsWith(" "))
                {
                    var phrase = totalText.text.Substring(lastPhraseIndex);
                    if (result.EndsWith(" "))
                    {
                        phrase += result;
                    }

                    lastPhraseIndex += phrase.Length;
                    AddTextToQueue(phrase);
                    // Resetting lets another early cut happen after the next cutPhrases tokens if
                    // still no clip has played.
                    tokenCounter = 0;
                }
            }

            if (totalText)
            {
                // Appending after the cut decision keeps the current token out of a phrase taken
                // by the first branch.
                totalText.text += result;
            }
        }

        private void AddTextToQueue(string text)
        {
            // Empty phrases, such as two cuts with no text between them, are not queued.
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            speechQueue.Add(text);
        }

        private void GetChatGptError(string result)
        {
        }

        private void Synthesize(string text)
        {
            // Escapes the text, wraps it in SSML and forces the word "its" to be read letter by
            // letter; the match ignores case.
            text = "<speak>" + Regex.Replace(SecurityElement.Escape(text), @"\bits\b",
                "<say-as interpret-as=\"verbatim\">its</say-as>", RegexOptions.IgnoreCase) + "</speak>";
            sendingSpeechRequest = true;
            textToSpeech.Synthesize(
                text,
                new VoiceConfig
                {
                    gender = currentVoice.ssmlGender,
                    languageCode = currentVoice.languageCodes[0],
                    name = currentVoice.name
                },
                true,
                0f,
                speakingRate,
                currentVoice.naturalSampleRateHertz);
        }

        private void GetVoiceResult(PostSynthesizeResponse response, long requestId)
        {
            // The response carries base64 LINEAR16 audio, decoded into a clip that replaces the
            // previous one.
            speechAudioSource.clip = textToSpeech
                .GetAudioClipFromBase64(
                    response.audioContent,
                    FrostweepGames.Plugins.GoogleCloud.TextToSpeech.Enumerators.AudioEncoding.LINEAR16);

            speechAudioSource.Play();
            sendingSpeechRequest = false;
            // Ends the early-cut token counting in GetChatGptResult.
            firstAudioPlayed = true;
        }

        /// <summary>
        /// A phrase that fails to synthesize is dropped, so the queue goes on with the next one.
        /// </summary>
        private void GetVoiceError(string error, long requestId)
        {
            sendingSpeechRequest = false;
        }

        IEnumerator PlaySpeechQueue()
        {
            var queueEmpty = false;
            while (true)
            {
                // Checks every half second and takes a phrase only when no request is pending and
                // no clip is playing, so phrases play strictly in order, one at a time.
                if (!sendingSpeechRequest && !speechAudioSource.isPlaying && speechQueue.Count > 0)
                {
                    var phrase = speechQueue[0];
                    speechQueue.RemoveAt(0);
                    Synthesize(phrase);
                    queueEmpty = false;
                }

                yield return new WaitForSeconds(.5f);
                // queueEmpty makes the event fire once per drain; sending a new phrase clears it
                // so the next drain fires again.
                if (!queueEmpty && speechQueue.Count == 0)
                {
                    if (!speechAudioSource.isPlaying)
                    {
                        queueEmpty = true;
                        SpeechQueueEmpty?.Invoke();
                    }
                }
            }
        }

        public void StopAnswer()
        {
            chatGptHandler.StopAnswer();
            // Replacing the list drops queued phrases while the loop coroutine keeps running; a
            // synthesize request already sent still plays when its result arrives.
            speechQueue = new List<string>();
            speechAudioSource.Stop();
            // Resets all cut state, so the next answer is split from the start of an empty text
            // field.
            firstAudioPlayed = false;
            tokenCounter = 0;
            totalText.text = "";
            lastPhraseIndex = 0;
        }
    }
}
