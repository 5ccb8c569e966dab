// Stand-in for Photon (PUN, Realtime and the ExitGames client): a plain in-process stand-in, not the
// game's server. Replies come as callbacks on later frames, one message a frame, to the registered
// callback targets. Rooms live in this process; web RPCs go to the project's web server stand-in.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get => TryGetValue(key, out var v) ? v : null;
            set => base[key] = value;
        }
    }

    public class OperationResponse
    {
        public byte OperationCode;
        public short ReturnCode;
        public string DebugMessage;
        public Dictionary<byte, object> Parameters = new();
        public object this[byte parameterCode] => Parameters.TryGetValue(parameterCode, out var v) ? v : null;
        public string ToStringFull() =>
            $"OperationResponse {OperationCode}: ReturnCode: {ReturnCode} ({DebugMessage}). Parameters: {{{string.Join(", ", Parameters.Select(p => $"{p.Key}={Newtonsoft.Json.JsonConvert.SerializeObject(p.Value)}"))}}}";
    }
}

namespace Photon.Realtime
{
    [Serializable]
    public class AppSettings
    {
        public string AppIdRealtime, AppIdVoice;
    }

    public class ServerSettings : ScriptableObject
    {
        public AppSettings AppSettings;
    }

    public enum ClientState { PeerCreated, Authenticating, ConnectedToMasterServer, Joining, Joined, Leaving, Disconnected }
    public enum ServerConnection { MasterServer, GameServer, NameServer }
    public enum CustomAuthenticationType : byte { Custom = 0, None = 255 }

    public enum DisconnectCause
    {
        DisconnectByClientLogic, CustomAuthenticationFailed, DnsExceptionOnConnect, ServerTimeout,
        ClientTimeout, Exception, ExceptionOnConnect, MaxCcuReached
    }

    public static class ErrorCode
    {
        public const int Ok = 0, InvalidOperation = -2, ExternalHttpCallFailed = 32744, HttpLimitReached = 32745, JoinFailedWithRejoinerNotFound = 32748,
            JoinFailedPeerAlreadyJoined = 32750;
    }

    public static class ParameterCode
    {
        public const byte WebRpcReturnMessage = 206, WebRpcReturnCode = 207, WebRpcParameters = 208, UriPath = 209;
    }

    public class AuthenticationValues
    {
        public CustomAuthenticationType AuthType = CustomAuthenticationType.None;
        public readonly Dictionary<string, object> AuthParameters = new();
        public void AddAuthParameter(string key, string value) => AuthParameters[key] = value;
    }

    public class RoomOptions
    {
        public bool PublishUserId, IsOpen = true, IsVisible = true;
        public int EmptyRoomTtl;
    }

    public class TypedLobby
    {
        public static readonly TypedLobby Default = new();
    }

    public class Room
    {
        public string Name { get; internal set; }
        public int PlayerCount { get; internal set; }
        internal RoomOptions options;
        internal float emptiedAt;
    }

    public class Player
    {
        public string NickName;
        public Hashtable CustomProperties { get; } = new();

        /// <summary>Merges the given properties into CustomProperties; a null value removes the key.</summary>
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            // Only this copy changes. Unlike Photon in a room, nothing reaches other clients and
            // no OnPlayerPropertiesUpdate callback is sent.
            foreach (var (k, v) in propertiesToSet)
                if (v is null) CustomProperties.Remove(k);
                else CustomProperties[k] = v;
            return true;
        }
        public override string ToString() => NickName;
    }

    public class WebRpcResponse
    {
        public string Name { get; }
        public int ResultCode { get; }
        public string Message { get; }
        public Dictionary<string, object> Parameters { get; }

        public WebRpcResponse(OperationResponse response)
        {
            Name = response[ParameterCode.UriPath] as string;
            ResultCode = response[ParameterCode.WebRpcReturnCode] is int code ? code : -1;
            Message = response[ParameterCode.WebRpcReturnMessage] as string;
            Parameters = response[ParameterCode.WebRpcParameters] as Dictionary<string, object>;
        }
    }
}

namespace Photon.Pun
{
    public class MonoBehaviourPun : MonoBehaviour { }

    public class PhotonView : MonoBehaviour
    {
        public bool IsMine;
        public override string ToString() => IsMine ? "mine" : "remote";
    }

    public class MonoBehaviourPunCallbacks : MonoBehaviourPun
    {
        public virtual void OnEnable() => PhotonNetwork.AddCallbackTarget(this);
        public virtual void OnDisable() => PhotonNetwork.RemoveCallbackTarget(this);
        public virtual void OnConnectedToMaster() { }
        public virtual void OnCustomAuthenticationResponse(Dictionary<string, object> data) { }
        public virtual void OnCustomAuthenticationFailed(string debugMessage) { }
        public virtual void OnDisconnected(DisconnectCause cause) { }
        public virtual void OnCreatedRoom() { }
        public virtual void OnJoinedRoom() { }
        public virtual void OnJoinRoomFailed(short returnCode, string message) { }
        public virtual void OnLeftRoom() { }
        public virtual void OnPlayerEnteredRoom(Photon.Realtime.Player newPlayer) { }
        public virtual void OnPlayerLeftRoom(Photon.Realtime.Player otherPlayer) { }
        public virtual void OnWebRpcResponse(OperationResponse response) { }
    }

    public static class PhotonNetwork
    {
        private static readonly List<object> targets = new();
        private static readonly Queue<Action> messages = new();
        private static readonly Dictionary<string, Room> rooms = new();
        private static readonly List<Photon.Realtime.Player> others = new();
        private static Room lastRoom;

        public static bool AutomaticallySyncScene;
        public static AuthenticationValues AuthValues;
        public static ClientState NetworkClientState { get; private set; }
        public static ServerConnection Server { get; private set; }
        public static Room CurrentRoom { get; private set; }
        public static Photon.Realtime.Player LocalPlayer { get; private set; } = new();
        public static string UserId { get; private set; }
        public static bool IsConnected => NetworkClientState is not (ClientState.PeerCreated or ClientState.Disconnected);
        public static string NickName { get => LocalPlayer.NickName; set => LocalPlayer.NickName = value; }
        public static Photon.Realtime.Player[] PlayerListOthers => CurrentRoom is null ? Array.Empty<Photon.Realtime.Player>() : others.ToArray();

        internal static void Reset()
        {
            targets.Clear(); messages.Clear(); rooms.Clear(); others.Clear();
            lastRoom = CurrentRoom = null;
            NetworkClientState = ClientState.PeerCreated;
            Server = ServerConnection.NameServer;
            LocalPlayer = new Photon.Realtime.Player();
            AuthValues = null;
        }

        /// <summary>Delivers the next message; the engine calls it once a frame.</summary>
        internal static void Dispatch()
        {
            if (messages.Count > 0) messages.Dequeue()();
        }

        private static void Send(Action<MonoBehaviourPunCallbacks> callback, Action stateChange = null) => messages.Enqueue(() =>
        {
            stateChange?.Invoke();
            foreach (var t in targets.OfType<MonoBehaviourPunCallbacks>().ToList()) EngineHost.Guard(() => callback(t));
        });

        public static void AddCallbackTarget(object target)
        {
            if (!targets.Contains(target)) targets.Add(target);
        }

        public static void RemoveCallbackTarget(object target) => targets.Remove(target);

        /// <summary>Custom authentication is accepted with a numeric UserId made from the email.</summary>
        public static bool ConnectUsingSettings(AppSettings appSettings)
        {
            if (IsConnected) return false;
            NetworkClientState = ClientState.Authenticating;
            var email = AuthValues?.AuthParameters.GetValueOrDefault("email") as string ?? "";
            // appSettings is not read, and every connection passes custom authentication with no
            // auth service asked. The UserId hashes the email from 17, each character c giving (h
            // * 31 + c) % 1000003, so "a" gives 17 * 31 + 97 = 624, and an absent email gives 17.
            var userId = email.Aggregate(17, (h, c) => (h * 31 + c) % 1000003);
            UserId = userId.ToString();
            Send(t => t.OnCustomAuthenticationResponse(new Dictionary<string, object> { { "UserId", UserId } }));
            Send(t => t.OnConnectedToMaster(), OnMaster);
            return true;
        }

        private static void OnMaster()
        {
            NetworkClientState = ClientState.ConnectedToMasterServer;
            Server = ServerConnection.MasterServer;
        }

        public static bool JoinOrCreateRoom(string roomName, RoomOptions roomOptions, TypedLobby typedLobby)
        {
            if (NetworkClientState != ClientState.ConnectedToMasterServer) return false;
            NetworkClientState = ClientState.Joining;
            var exists = rooms.TryGetValue(roomName, out var room) && Alive(room);
            if (!exists)
            {
                // Of the room options only EmptyRoomTtl is used: IsOpen and IsVisible are never
                // checked, so a closed room still lets players join, unlike Photon.
                rooms[roomName] = room = new Room { Name = roomName, options = roomOptions ?? new RoomOptions() };
                Send(t => t.OnCreatedRoom(), () => Enter(room));
                Send(t => t.OnJoinedRoom());
            }
            else Send(t => t.OnJoinedRoom(), () => Enter(room));
            return true;
        }

        private static bool Alive(Room room) => room.PlayerCount > 0 || Time.time - room.emptiedAt <= room.options.EmptyRoomTtl / 1000f;

        private static void Enter(Room room)
        {
            room.PlayerCount++;
            lastRoom = CurrentRoom = room;
            NetworkClientState = ClientState.Joined;
            Server = ServerConnection.GameServer;
        }

        private static void Exit()
        {
            if (CurrentRoom is null) return;
            CurrentRoom.PlayerCount--;
            CurrentRoom.emptiedAt = Time.time;
            CurrentRoom = null;
        }

        /// <summary>OnLeftRoom, then on a later frame, back on the master server, OnConnectedToMaster.</summary>
        public static bool LeaveRoom(bool becomeInactive = true)
        {
            // becomeInactive is not read. Leaving only lowers the room's player count, and a later
            // rejoin depends on the room alone.
            if (CurrentRoom is null) return false;
            NetworkClientState = ClientState.Leaving;
            Send(t => t.OnLeftRoom(), Exit);
            Send(t => t.OnConnectedToMaster(), OnMaster);
            return true;
        }

        /// <summary>
        /// AutomaticallySyncScene is not read: the scene loads only here, through
        /// SceneManager.LoadScene, with no other client told.
        /// </summary>
        public static void LoadLevel(string levelName) => SceneManager.LoadScene(levelName);

        public static void Disconnect()
        {
            if (!IsConnected) return;
            Drop(DisconnectCause.DisconnectByClientLogic);
        }

        /// <summary>The host's side: the connection ends for the given cause.</summary>
        public static void Drop(DisconnectCause cause)
        {
            messages.Clear();
            Exit();
            NetworkClientState = ClientState.Disconnected;
            Send(t => t.OnDisconnected(cause));
        }

        /// <summary>Rejoins the last room while it lives, else fails (rejoiner not found) back on the master server.</summary>
        public static bool ReconnectAndRejoin()
        {
            if (lastRoom is null || IsConnected) return false;
            var room = lastRoom;
            NetworkClientState = ClientState.Joining;
            // Rejoining needs only a living room, whereas Photon also needs the player kept by a
            // player TTL, which these room options lack.
            if (Alive(room)) Send(t => t.OnJoinedRoom(), () => Enter(room));
            else Send(t => t.OnJoinRoomFailed(ErrorCode.JoinFailedWithRejoinerNotFound, "Rejoiner not found"), OnMaster);
            return true;
        }

        /// <summary>Hands the call to the project's web server stand-in; its answer comes as OnWebRpcResponse.</summary>
        public static bool WebRpc(string name, object parameters, bool sendAuthCookie = false)
        {
            if (NetworkClientState is not (ClientState.ConnectedToMasterServer or ClientState.Joined))
            {
                Debug.LogError($"WebRpc() failed. Client is not on the master or game server: {NetworkClientState}");
                return false;
            }
            var response = new OperationResponse { OperationCode = 219 };
            // Parameters that are not a Dictionary<string, object> reach the server as an empty
            // one, where Photon would send any object it can serialize. The answer is computed now
            // and only delivered on a later frame.
            var answer = Servers.Registry.WebRpc(name, parameters as Dictionary<string, object> ?? new(), sendAuthCookie);
            if (answer is null)
            {
                response.ReturnCode = ErrorCode.ExternalHttpCallFailed;
                response.DebugMessage = "Web server not reachable";
            }
            else
            {
                response.Parameters[ParameterCode.UriPath] = name;
                response.Parameters[ParameterCode.WebRpcReturnCode] = answer.Value.resultCode;
                response.Parameters[ParameterCode.WebRpcReturnMessage] = answer.Value.message;
                response.Parameters[ParameterCode.WebRpcParameters] = answer.Value.data;
            }
            Send(t => t.OnWebRpcResponse(response));
            return true;
        }

        /// <summary>The host's side: another player enters or leaves the current room.</summary>
        public static void RemotePlayer(string nickName, bool entering)
        {
            var player = others.FirstOrDefault(p => p.NickName == nickName) ?? new Photon.Realtime.Player { NickName = nickName };
            if (entering) Send(t => t.OnPlayerEnteredRoom(player), () => others.Add(player));
            else Send(t => t.OnPlayerLeftRoom(player), () => others.Remove(player));
        }
    }
}
