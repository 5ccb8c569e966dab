// Stand-in for the project's web server: serverSettings.php, getMessage.php and the web-RPC methods
// that the code calls, each answer computed from the request. Settings, from the environment:
// METAVERSE_MIN_VERSION (the oldest app version let in; none by default) and METAVERSE_NOTICE (the
// start-up notice; none by default: then getMessage.php answers an empty body).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using UnityEngine.Networking;

namespace Servers
{
    internal static class MetaverseWebServer
    {
        private static readonly Lazy<JObject> brushes = new(() =>
        {
            using var s = typeof(MetaverseWebServer).Assembly.GetManifestResourceStream("Servers.brushes.json");
            return JObject.Parse(new StreamReader(s).ReadToEnd());
        });

        internal static IEnumerable<string> Handle(UnityWebRequest request)
        {
            JObject body = null;
            try { body = JObject.Parse(request.bodyText); } catch (JsonException) { }
            var path = new Uri(request.url).AbsolutePath;
            if (request.method != "POST" || body is null || path is not ("/serverSettings.php" or "/getMessage.php"))
            {
                request.responseCode = body is null ? 400 : 404;
                yield return "";
                yield break;
            }
            yield return path == "/serverSettings.php" ? ServerSettings((string)body["appName"]) : Message((string)body["version"]);
        }

        private static string ServerSettings(string appName)
        {
            if (string.IsNullOrEmpty(appName))
                return new JObject { ["ResultCode"] = 1, ["Message"] = "appName mancante" }.ToString(Formatting.None);
            return new JObject
            {
                ["ResultCode"] = 0,
                ["Data"] = new JObject { ["appId"] = Id(appName + ":realtime"), ["voiceAppId"] = Id(appName + ":voice") },
            }.ToString(Formatting.None);
        }

        private static string Id(string seed) => new Guid(MD5.HashData(Encoding.UTF8.GetBytes(seed))).ToString();

        private static string Message(string version)
        {
            var minimum = Environment.GetEnvironmentVariable("METAVERSE_MIN_VERSION");
            var old = !string.IsNullOrEmpty(minimum) && (!Version.TryParse(version, out var v) || v < Version.Parse(minimum));
            var notice = Environment.GetEnvironmentVariable("METAVERSE_NOTICE");
            if (!old && string.IsNullOrEmpty(notice)) return "";
            return new JObject
            {
                ["Code"] = old ? "1" : "0",
                ["Data"] = old ? "" : notice,
            }.ToString(Formatting.None);
        }

        /// <summary>
        /// A caller with no nickname gets 4, a call without the auth cookie 2, a DeleteUserRow for another
        /// user 3, an unknown method -1; otherwise 0 with the method's data, "requestId" echoed.
        /// </summary>
        internal static (int, string, Dictionary<string, object>)? WebRpc(string name, Dictionary<string, object> parameters, bool authCookie)
        {
            var method = name.Split('?')[0];
            var query = name.Contains('?') ? name[(name.IndexOf('?') + 1)..].Split('&').Select(p => p.Split('=')).ToDictionary(p => p[0], p => p.ElementAtOrDefault(1) ?? "") : new();
            var data = new Dictionary<string, object> { ["requestId"] = parameters.GetValueOrDefault("requestId") };
            if (string.IsNullOrEmpty(PhotonNetwork.NickName) || method == "RefreshState" && string.IsNullOrEmpty(query.GetValueOrDefault("username")))
                return (4, "Username non valido", data);
            if (!authCookie) return (2, "Token non valido", data);
            switch (method)
            {
                case "sqlexecute":
                    return (0, "", new Dictionary<string, object>(parameters));
                case "DeleteUserRow":
                    if (parameters.TryGetValue("userId", out var user) && user?.ToString() != PhotonNetwork.UserId)
                        return (3, "Permessi non validi", data);
                    return (0, "Utente eliminato", data);
                case "RefreshState":
                    data["username"] = query["username"];
                    return (0, "", data);
                case "GetBrushesFromSede":
                    var sede = parameters.GetValueOrDefault("sede")?.ToString() ?? "";
                    data["sede"] = sede;
                    data["data"] = brushes.Value[sede]?.ToString(Formatting.None);
                    return (0, "", data);
                default:
                    return (-1, $"Metodo {method} sconosciuto", data);
            }
        }
    }
}
