// Stand-in for the remote servers: which stand-in answers which host name.
using System.Collections.Generic;
using UnityEngine.Networking;

namespace Servers
{
    public static class Registry
    {
        /// <summary>The writes of the server registered for the request's host; null for any other host.</summary>
        internal static IEnumerable<string> Open(UnityWebRequest request) => new System.Uri(request.url).Host switch
        {
            "api.openai.com" => ChatServerReachable ? ChatCompletionsServer.Handle(request) : null,
            "www.metaverse-server.example" or "metaverse-server.example" => MetaverseWebServer.Handle(request),
            _ => null,
        };

        /// <summary>Whether the chat model's server answers: a host setting.</summary>
        public static bool ChatServerReachable = true;

        /// <summary>Whether the web server answers web RPCs: a host setting.</summary>
        public static bool WebServerReachable = true;

        internal static (int resultCode, string message, Dictionary<string, object> data)? WebRpc(string name, Dictionary<string, object> parameters, bool authCookie) =>
            WebServerReachable ? MetaverseWebServer.WebRpc(name, parameters, authCookie) : null;
    }
}
