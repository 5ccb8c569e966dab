// Stand-in for the speech plugin's text-to-speech: hands on to espeak-ng (SSML with -m, refused when it
// is not well-formed XML; the speaking rate, WAV out) and returns the WAV as base64 audioContent;
// GetAudioClipFromBase64 reads LINEAR16 WAV.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UnityEngine;

namespace FrostweepGames.Plugins.GoogleCloud.TextToSpeech
{
    namespace Enumerators
    {
        public enum SsmlVoiceGender { SSML_VOICE_GENDER_UNSPECIFIED, MALE, FEMALE, NEUTRAL }
        public enum AudioEncoding { LINEAR16, MP3, OGG_OPUS }
    }

    public class Voice
    {
        public string[] languageCodes;
        public string name;
        public Enumerators.SsmlVoiceGender ssmlGender;
        public double naturalSampleRateHertz;
    }

    public class VoiceConfig
    {
        public Enumerators.SsmlVoiceGender gender;
        public string languageCode, name;
    }

    public class PostSynthesizeResponse
    {
        public string audioContent;
    }

    public class GCTextToSpeech : MonoBehaviour
    {
        public static GCTextToSpeech Instance { get; private set; }
        public event Action<PostSynthesizeResponse, long> SynthesizeSuccessEvent;
        public event Action<string, long> SynthesizeFailedEvent;
        private long lastRequestId;

        private void Awake() => Instance = this;

        /// <summary>The answer comes as an event after this call returns.</summary>
        public long Synthesize(string content, VoiceConfig voiceConfig, bool isSSML, double pitch, double speakingRate, double sampleRateHertz)
        {
            // The call blocks until espeak-ng ends. Pitch, sampleRateHertz and the voice's gender
            // and name go unused, and only languageCode up to its first hyphen (en from en-US)
            // picks a voice, whereas Google Cloud applies them all.
            var id = ++lastRequestId;
            var file = Path.Combine(Path.GetTempPath(), $"tts-{Environment.ProcessId}-{id}.wav");
            var language = voiceConfig.languageCode?.Split('-')[0];
            var start = new ProcessStartInfo("espeak-ng") { RedirectStandardError = true, RedirectStandardOutput = true };
            if (isSSML) start.ArgumentList.Add("-m");
            if (!string.IsNullOrEmpty(language)) { start.ArgumentList.Add("-v"); start.ArgumentList.Add(language); }
            foreach (var a in new[] { "-s", ((int)(175 * (speakingRate > 0 ? speakingRate : 1))).ToString(), "-w", file, content }) start.ArgumentList.Add(a);
            Action answer;
            try
            {
                if (isSSML) System.Xml.Linq.XElement.Parse(content);
                using var p = Process.Start(start);
                var error = p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0 || !File.Exists(file)) throw new Exception($"espeak-ng failed: {error}");
                var response = new PostSynthesizeResponse { audioContent = Convert.ToBase64String(File.ReadAllBytes(file)) };
                File.Delete(file);
                answer = () => SynthesizeSuccessEvent?.Invoke(response, id);
            }
            catch (Exception e)
            {
                answer = () => SynthesizeFailedEvent?.Invoke(e.Message, id);
            }
            SynchronizationContext.Current.Post(_ => answer(), null);
            return id;
        }

        /// <summary>
        /// audioEncoding is ignored, the bytes are read as WAV, and the clip gets the WAV's size
        /// and format but no samples.
        /// </summary>
        public AudioClip GetAudioClipFromBase64(string value, Enumerators.AudioEncoding audioEncoding)
        {
            var wav = Convert.FromBase64String(value);
            int channels = 1, frequency = 0, bits = 16, samples = 0;
            for (var at = 12; at + 8 <= wav.Length; at += 8 + BitConverter.ToInt32(wav, at + 4))
            {
                var id = System.Text.Encoding.ASCII.GetString(wav, at, 4);
                if (id == "fmt ")
                {
                    channels = BitConverter.ToInt16(wav, at + 10);
                    frequency = BitConverter.ToInt32(wav, at + 12);
                    bits = BitConverter.ToInt16(wav, at + 22);
                }
                else if (id == "data") samples = Math.Min(BitConverter.ToInt32(wav, at + 4), wav.Length - at - 8) / (channels * bits / 8);
            }
            return AudioClip.Create("speech", samples, channels, frequency, false);
        }
    }
}
