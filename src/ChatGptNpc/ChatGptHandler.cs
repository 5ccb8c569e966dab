/*
 * Sends a question to the chat completions endpoint and passes the answer back to listeners as
 * text pieces. SendQuestion starts a SendWebRequest coroutine, which builds the request body from
 * a JSON payload downloaded from initialChatGptPayloadUrl or, when that is empty or fails, from
 * the ChatGptPayload asset plus the config loaded in Awake, then appends the question as a user
 * message. In streaming mode each parsed chunk raises onResponseSuccess with its token, followed
 * by "\n" and onResponseEnd; otherwise the whole answer comes in one call. The remaining types
 * mirror the request and response JSON.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;

namespace ChatGptNpc
{
    public class ChatGptHandler : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; ChatBotNpc reads it in its OnEnable.
        /// </summary>
        public static ChatGptHandler Instance;

        [SerializeField] private ChatGptPayload initialChatGptPayload;
        [SerializeField] private string initialChatGptPayloadUrl;
        [SerializeField] private bool writePayloadToFile;

        private IEnumerator sendWebRequest;
        private ChatGptConfig config;

        public event Action<string> onResponseSuccess;
        public event Action<string> onResponseError;
        public event Action onResponseEnd;

        private void Awake()
        {
            Instance = this;
            // Loaded from a Resources asset named ChatBotConfig, which supplies the keys and
            // request settings.
            config = Resources.Load<ChatGptConfig>("ChatBotConfig");
        }

        public void SendQuestion(string messageToSend)
        {
            // Only the latest iterator is kept, so StopAnswer stops only the most recent request.
            sendWebRequest = SendWebRequest(messageToSend);
            StartCoroutine(sendWebRequest);
        }

        /// <summary>
        /// sendWebRequest is null before the first question; the catch swallows that case. Disposing
        /// the stopped request's iterator disposes its web requests.
        /// </summary>
        public void StopAnswer()
        {
            try
            {
                StopCoroutine(sendWebRequest);
                (sendWebRequest as IDisposable)?.Dispose();
                onResponseEnd?.Invoke();
            }
            catch (NullReferenceException)
            {
            }
        }

        private PayloadPackage PreparePayload()
        {
            // Stream, max_tokens and the penalties come from config; temperature is never set
            // here, so it is sent as 0. The asset's messages array is not changed by AddMessage,
            // so each question starts from the same initial messages and earlier turns are not
            // sent.
            return new PayloadPackage("gpt-3.5-turbo-16k", initialChatGptPayload.messages, config);
        }

        private IEnumerator SendWebRequest(string messageToSend)
        {
            var json = "";
            PayloadPackage payloadClass;
            var serializerSettings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                MissingMemberHandling = MissingMemberHandling.Error,
                Culture = CultureInfo.InvariantCulture
            };

            // The loop lets a failed download fall back to the local payload through continue.
            while (true)
            {
                if (string.IsNullOrEmpty(initialChatGptPayloadUrl))
                {
                    payloadClass = PreparePayload();
                    payloadClass.AddMessage(new PayloadMessage(PayloadMessage.RoleType.user, messageToSend));
                    json = JsonConvert.SerializeObject(payloadClass, serializerSettings);
                    break;
                }

                using (var payloadRequest = UnityWebRequest.Get(initialChatGptPayloadUrl))
                {
                    yield return payloadRequest.Send();
                    if (payloadRequest.isNetworkError || payloadRequest.isHttpError)
                    {
                        // Clearing the URL makes this and every later question use the local
                        // asset.
                        initialChatGptPayloadUrl = null;
                        continue;
                    }

                    json = payloadRequest.downloadHandler.text;
                    // The downloaded JSON decides model, messages and whether the answer is
                    // streamed.
                    payloadClass = JsonConvert.DeserializeObject<PayloadPackage>(json);
                    payloadClass.AddMessage(new PayloadMessage(PayloadMessage.RoleType.user, messageToSend));
                    json = JsonConvert.SerializeObject(payloadClass, serializerSettings);
                }

                break;
            }

            var bodyRaw = Encoding.UTF8.GetBytes(json + " ");
            // Put attaches the raw body through an upload handler; switching the method to POST
            // keeps that body.
            using (var www = UnityWebRequest.Put("https://api.openai.com/v1/chat/completions", bodyRaw))
            {
                www.method = "POST";
                www.SetRequestHeader("Content-Type", "application/json");
                www.SetRequestHeader("Authorization", "Bearer " + config.authKey);
                www.SetRequestHeader("OpenAI-Organization", config.companyKey);
                var asyncOp = www.SendWebRequest();

                if (payloadClass.stream)
                {
                    // Index of the next chunk to handle; it persists across passes because each
                    // pass rereads the whole buffer.
                    var tokenSent = 0;
                    var stopTrigger = false;
                    ChatGptResponse chunk = null;
                    while (!stopTrigger)
                    {
                        // Rereads the whole buffer each pass and splits on "data:"; tokenSent
                        // skips chunks already handled. Once the request was done before the read,
                        // nothing more can arrive, so the pass is the last.
                        var requestDone = asyncOp.isDone;
                        // DefaultIfEmpty turns an empty buffer into one null entry, which the
                        // empty check below steps over.
                        var jsonArray = www.downloadHandler.text
                            .Split("data:", StringSplitOptions.RemoveEmptyEntries)
                            .DefaultIfEmpty()
                            .ToArray();
                        while (tokenSent < jsonArray.Length)
                        {
                            // Empty pieces are skipped; the code then still tries to parse the
                            // same index. A piece that does not parse (not yet complete, an error
                            // or the end marker) ends the pass, to be read again.
                            if (string.IsNullOrEmpty(jsonArray[tokenSent]))
                            {
                                tokenSent++;
                                yield return null;
                            }

                            try
                            {
                                chunk = JsonConvert.DeserializeObject<ChatGptResponse>(jsonArray[tokenSent]);
                                // The stop chunk carries no token; stopTrigger then ends the outer
                                // loop too.
                                if (chunk != null && chunk.choices[0].finish_reason == "stop")
                                {
                                    stopTrigger = true;
                                    break;
                                }

                                // A delta without content gives null, which is still passed on;
                                // ChatBotNpc ignores null and empty tokens.
                                var token = chunk.choices[0].delta.content;
                                tokenSent++;
                                onResponseSuccess?.Invoke(token);
                            }
                            catch (Exception)
                            {
                                break;
                            }

                            // Yields after each token, so listeners get at most one token per
                            // frame.
                            yield return null;
                        }

                        if (requestDone)
                        {
                            break;
                        }

                        yield return null;
                    }

                    // Sent after each streamed answer unless StopAnswer stopped the coroutine;
                    // ChatBotNpc treats it as a sentence break and queues the remaining text.
                    onResponseSuccess?.Invoke("\n");
                    onResponseEnd?.Invoke();
                }
                else
                {
                    while (!asyncOp.isDone)
                    {
                        yield return null;
                    }
                }

                // After the stop chunk the stream may still be open; that is no error.
                if (www.result != UnityWebRequest.Result.Success && www.result != UnityWebRequest.Result.InProgress)
                {
                    onResponseError?.Invoke(www.downloadHandler.text);
                }
                else if (!payloadClass.stream)
                {
                    var response = JsonConvert.DeserializeObject<ChatGptResponse>(www.downloadHandler.text);
                    // A response with no choices gets a fixed fallback sentence instead of an
                    // answer.
                    if (response.choices.Length != 0)
                    {
                        // Wraps the whole answer in SSML speak tags and marks the word its for
                        // verbatim reading, as Synthesize in ChatBotNpc also does.
                        var answer = Regex.Replace("<speak>" + response.choices[0].message.content + "</speak>", @"\bits\b",
                            "<say-as interpret-as=\"verbatim\">its</say-as>", RegexOptions.IgnoreCase);
                        onResponseSuccess?.Invoke(answer);
                    }
                    else
                    {
                        onResponseSuccess?.Invoke("Mi dispiace, non posso rispondere a questa domanda");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Field names match the JSON keys of the request body, since Json.NET serializes them by name.
    /// </summary>
    [Serializable]
    public class PayloadPackage
    {
        public string model;
        public PayloadMessage[] messages;
        public float temperature;
        public bool stream;
        public int max_tokens;
        public float presence_penalty;
        public float frequency_penalty;
        /// <summary>
        /// The empty constructor lets Json.NET build the object when deserializing a downloaded
        /// payload.
        /// </summary>
        public PayloadPackage()
        {
        }
        public PayloadPackage(string model, PayloadMessage[] messages, bool stream = false)
        {
            this.model = model;
            this.messages = messages;
            this.stream = stream;
        }
        public PayloadPackage(string model, PayloadMessage[] messages, ChatGptConfig config)
        {
            this.model = model;
            this.messages = messages;
            this.stream = config.stream;
            this.max_tokens = config.maxTokens;
            this.presence_penalty = config.presencePenalty;
            this.frequency_penalty = config.frequencyPenalty;
        }
        /// <summary>
        /// Builds a new array with the message added, so an array shared with the ChatGptPayload
        /// asset stays unchanged; messages must not be null.
        /// </summary>
        public void AddMessage(PayloadMessage message)
        {
            var newMessages = this.messages.ToList();
            newMessages.Add(message);
            messages = newMessages.ToArray();
        }
    }

    [Serializable]
    public class PayloadMessage
    {
        public enum RoleType
        {
            system,
            user,
            assistant
        }

        /// <summary>
        /// Json.NET skips private fields by default, so only role and content go into the request;
        /// name is set but serialized by neither Json.NET nor Unity.
        /// </summary>
        private string name;
        /// <summary>
        /// Derived from roleMessage by RefreshRoles and hidden in the inspector, since it is not
        /// edited directly.
        /// </summary>
        [HideInInspector] public string role;
        [SerializeField] private RoleType roleMessage;
        [TextArea(7, 7)] public string content;

        public PayloadMessage(RoleType roleMessage, string content)
        {
            this.roleMessage = roleMessage;
            this.content = content;
            this.RefreshRoles();
        }

        public void RefreshRoles()
        {
            // The enum name is used as is, e.g. RoleType.user gives role "user".
            role = Enum.GetName(typeof(RoleType), roleMessage);
            name = role;
        }
    }

    [Serializable]
    public class ChatGptResponse
    {
        public string id;
        public string _object;
        public double created;
        public ChatGptResponseChoice[] choices;
        public ChatGptResponseUsage usage;
    }

    [Serializable]
    public class ChatGptResponseChoice
    {
        public int index;
        public PayloadMessage message;
        /// <summary>
        /// Filled in streamed chunks, while message is filled in a complete response; see
        /// SendWebRequest.
        /// </summary>
        public PayloadMessage delta;
        public string finish_reason;
    }

    [Serializable]
    public class ChatGptResponseUsage
    {
        public int prompt_tokens;
        public int completion_tokens;
        public int total_tokens;
    }


    [CreateAssetMenu(fileName = "Payload", menuName = "ChatGPT NPC/Payload", order = 1)]
    public class ChatGptPayload : ScriptableObject
    {
        public PayloadMessage[] messages;

        /// <summary>
        /// Runs in the editor after inspector changes, keeping each role string in step with its
        /// enum.
        /// </summary>
        private void OnValidate()
        {
            foreach (var message in messages)
            {
                message.RefreshRoles();
            }
        }
    }
}
