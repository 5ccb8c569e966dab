// Stand-in for the speech plugin's streaming recognition. The microphone is a device: its stand-in
// "hears" the sentence that the host is told (Hear); while streaming, interim results grow word by
// word, then the final result comes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Google.Cloud.Speech.V1;
using UnityEngine;

namespace FrostweepGames.Plugins.GoogleCloud.StreamingSpeechRecognition
{
    namespace Enumerators
    {
        public enum LanguageCode { en_US, it_IT }
    }

    [Serializable]
    public class RecognitionSettings
    {
        public Enumerators.LanguageCode languageCode;
        public SpeechContext[] speechContexts;
    }

    [Serializable]
    public class Config
    {
        public RecognitionSettings recognitionSettings = new();
    }

    public class GCStreamingSpeechRecognition : MonoBehaviour
    {
        /// <summary>The machine's microphones: a host setting.</summary>
        public static readonly List<string> Microphones = new() { "Built-in microphone", "Headset microphone" };
        private const int FramesPerWord = 10;

        public static GCStreamingSpeechRecognition Instance { get; private set; }

        public event Action StreamingRecognitionStartedEvent, StreamingRecognitionEndedEvent;
        public event Action<string> StreamingRecognitionFailedEvent;
        public event Action<SpeechRecognitionAlternative> InterimResultDetectedEvent, FinalResultDetectedEvent;

        public Config config = new();
        public string microphoneDevice;
        public bool IsRecording { get; private set; }
        private string[] words;
        private int heardWords, frames;

        private void Awake() => Instance = this;

        public void RequestMicrophonePermission() { }
        public string[] GetMicrophoneDevices() => Microphones.ToArray();

        public void SetMicrophoneDevice(string device)
        {
            if (Microphones.Contains(device)) microphoneDevice = device;
            else StreamingRecognitionFailedEvent?.Invoke($"No microphone named {device}");
        }

        public void StartStreamingRecognition(RecognitionSettings settings)
        {
            if (IsRecording) return;
            if (microphoneDevice is null)
            {
                StreamingRecognitionFailedEvent?.Invoke("No microphone device selected");
                return;
            }
            IsRecording = true;
            words = null;
            StreamingRecognitionStartedEvent?.Invoke();
        }

        public IEnumerator StopStreamingRecognition()
        {
            if (!IsRecording) yield break;
            IsRecording = false;
            words = null;
            StreamingRecognitionEndedEvent?.Invoke();
        }

        /// <summary>The microphone hears a sentence; only a streaming recognizer takes it.</summary>
        public static void Hear(string sentence)
        {
            if (!Instance || !Instance.IsRecording) return;
            Instance.words = sentence.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            Instance.heardWords = 0;
            Instance.frames = 0;
        }

        private void Update()
        {
            if (!IsRecording || words is null || ++frames % FramesPerWord != 0) return;
            if (heardWords < words.Length)
            {
                heardWords++;
                InterimResultDetectedEvent?.Invoke(new SpeechRecognitionAlternative { Transcript = string.Join(" ", words.Take(heardWords)) });
                return;
            }
            var final = string.Join(" ", words);
            words = null;
            FinalResultDetectedEvent?.Invoke(new SpeechRecognitionAlternative { Transcript = final });
        }

        public override string ToString() => IsRecording ? $"streaming from {microphoneDevice}" : $"idle on {microphoneDevice}";
    }
}
