using UnityEngine;

namespace ChatGptNpc
{
    /// <summary>
    /// Keys and request settings for the chat model, loaded from the ChatBotConfig resource.
    /// </summary>
    [CreateAssetMenu(fileName = "ChatBotConfig", menuName = "ChatGPT NPC/Config", order = 0)]
    public class ChatGptConfig : ScriptableObject
    {
        public string authKey;
        public string companyKey;
        public bool stream;
        public int maxTokens;
        public float presencePenalty;
        public float frequencyPenalty;
    }
}
