/*
 * Keeps one persistent Photon connection object that logs in with custom authentication, joins one
 * room per scene, and routes WebRPC replies to callbacks queued by WebRpcCall. Each WebRPC sent
 * through WebRpcCall carries a rising requestId and the app prefix. When an "sqlexecute" reply
 * comes back, its requestId selects the queued object and method to invoke by reflection. Failures
 * of every kind raise a single shared error counter, which ResultCode 0 resets; past maxErrorCount
 * the client disconnects. Disconnect causes are turned into the Italian error text shown on the
 * login screen, and the client is sent back to build index 0.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using JetBrains.Annotations;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MetaversePack.Runtime {
    /// <summary>
    /// Order 10 makes these Awake and Start calls run after scripts left at the default order of 0.
    /// </summary>
    [DefaultExecutionOrder(10)]
    public class ConnectionStabilizer : MonoBehaviourPunCallbacks {
        public static ConnectionStabilizer instance {get; private set;}
        /// <summary>
        /// Reads through the static instance, so it needs an Awake to have run first; before that
        /// it throws a NullReferenceException.
        /// </summary>
        public static string appPrefix {get {return instance._databasePrefix;}}

        #region Fields

        /// <summary>
        /// The counter must pass this value, not reach it: with 10, the eleventh error in a row
        /// disconnects.
        /// </summary>
        [SerializeField] private int maxErrorCount = 10;
        /// <summary>
        /// Filled from the "UserId" entry of the custom authentication reply.
        /// </summary>
        public static int userID = 0;
        public bool sendTrackingInfo = true;
        /// <summary>
        /// One counter for token, permission, username, server, HTTP and send failures alike; only
        /// a response with ResultCode 0 sets it back to zero.
        /// </summary>
        private int errorCount;

        // Error message shown in the login screen textbox
        public static string errorText = "";

        // Flag to determine if the app should be closed or not
        public static bool quitApplication = false;

        // Flag to work arround a Photon bug when the Levels aren't automatically loaded on DisconnectFromServer
        public static bool leaveRoom = false;

        // Flag to allow tutor login
        public static bool tutorAccess = false;

        // Flag to debug or not WebRpcResponses
        [SerializeField] private bool showDebugMessages = false;

        // Redirect object to determine which scene the client should load
        public static RedirectRoomInfo redirectToLevel = null;

        // List of players connected to the room
        public static Photon.Realtime.Player[] playerList = null;

        // The scene the players are in currently
        public static string activeSceneName;
        /// <summary>
        /// DisconnectFromServer and ExitRoom disable this component before leaving.
        /// </summary>
        public static Player player = null;

        /// <summary>
        /// Pending success callbacks, each keyed by the requestId sent with its WebRPC; an entry is
        /// removed once its "sqlexecute" reply has been handled.
        /// </summary>
        public static List<WebRpcCallbackQueue> WebRpcRequestCallbackQueue = new List<WebRpcCallbackQueue>();
        /// <summary>
        /// Static, so ids keep rising across scene loads; WebRpcCall stamps the current value and
        /// then increments it.
        /// </summary>
        private static int webrpcRequestIndex = 0;

        /// <summary>
        /// Sent as "prefix" in every WebRPC and in the authentication parameters.
        /// </summary>
        [SerializeField] private string _databasePrefix = null;

        #endregion

        #region Monobehaviour Functions

        private void Awake () {
            // With this set, other clients follow the scene that the master client loads through
            // PhotonNetwork.LoadLevel.
            PhotonNetwork.AutomaticallySyncScene = true;

            // A duplicate from a reload of the first scene leaves the persistent instance in place.
            if (!instance)
                instance = this;
        }

        // Start is called before the first frame update
        protected virtual void Start () {
            // The persistent instance was alone when its own Start ran; a copy coming from a
            // reloaded scene finds two and destroys its own object.
            if (FindObjectsOfType<ConnectionStabilizer>().Length > 1)
                Destroy(gameObject);

            DontDestroyOnLoad(gameObject);
        }

        #endregion

        #region OnEnable/ OnDisable

        public override void OnEnable () {
            base.OnEnable();

            PhotonNetwork.AddCallbackTarget(this);
        }

        public override void OnDisable () {
            base.OnDisable();

            PhotonNetwork.RemoveCallbackTarget(this);
        }

        #endregion

        #region Photon Implementation

        /// <summary>
        /// Photon's ReturnCode is checked first; only on Ok is the server's own ResultCode inside
        /// the parsed reply examined.
        /// </summary>
        public override void OnWebRpcResponse (OperationResponse response) {
            if (showDebugMessages)
                Debug.LogFormat("WebRPC operation response {0}", response.ToStringFull());
            WebRpcResponse webRpcResponse = new WebRpcResponse(response);

            switch (response.ReturnCode) {
                case ErrorCode.Ok:
                    if (showDebugMessages)
                        Debug.LogFormat("Parsed WebRPC response {0}", response.ToStringFull());

                    // A ResultCode other than 0, 2, 3, 4 or -1 matches no case, so it neither
                    // counts as an error nor resets the counter.
                    switch (webRpcResponse.ResultCode) {
                        // No errors
                        case 0:
                            errorCount = 0;

                            // A successful user deletion ends the session, and OnDisconnected then
                            // returns the client to scene 0.
                            if (webRpcResponse.Name.ToLower() == "deleteuserrow")
                                PhotonNetwork.Disconnect();

                            if (webRpcResponse.Name.ToLower() == "sqlexecute") {
                                // Check if the rpc was recorded (should be) in the queue
                                // otherwise call nothing
                                WebRpcCallbackQueue rpc = null;
                                // Takes the first entry whose id matches; the reply must echo
                                // "requestId" as an int, or the cast throws.
                                foreach (var callbackQueue in WebRpcRequestCallbackQueue.Where(
                                        callbackQueue => callbackQueue.requestId == (int)webRpcResponse.Parameters["requestId"])) {
                                    rpc = callbackQueue;
                                    break;
                                }
                                if (rpc == null)
                                    return;

                                // Get method from that object
                                MethodInfo methodInfo =
                                    rpc.methodObject.GetType().GetMethod(rpc.methodName);
                                // if it exists call the method
                                if (methodInfo != null)
                                    methodInfo.Invoke(rpc.methodObject, new object[] {webRpcResponse.Parameters});
                                // Remove this callback from the queue
                                WebRpcRequestCallbackQueue.Remove(rpc);
                            }
                            // Runs for each successful reply except an "sqlexecute" reply that had
                            // no queued entry, since that case returns above.
                            GetBrushFromSedeResponse(webRpcResponse);
                            break;
                        // Invalid token
                        case 2:
                            errorCount++;

                            // Example: with maxErrorCount 10 and eleven invalid-token replies in a
                            // row, the eleventh disconnects with the server's message.
                            if (errorCount > maxErrorCount)
                                DisconnectFromServer(webRpcResponse.Message);
                            break;
                        // Invalid permissions
                        case 3:
                            errorCount++;

                            if (errorCount > maxErrorCount)
                                DisconnectFromServer(webRpcResponse.Message);
                            break;
                        // Invalid username
                        case 4:
                            // The username error also sends a state refresh that puts the current
                            // nickname in the method's query string.
                            WebRpcCall("RefreshState?username=" + PhotonNetwork.NickName);
                            errorCount++;

                            if (errorCount > maxErrorCount)
                                DisconnectFromServer(webRpcResponse.Message);
                            break;
                        // WebRpc method failure at the remote server (misssing paramemters, database connection problems etc)
                        case -1:
                            if (showDebugMessages)
                                Debug.LogErrorFormat(
                                    "Web server did not return ResultCode for WebRPC method=\"{0}\", Message={1}",
                                    webRpcResponse.Name, webRpcResponse.Message);
                            errorCount++;

                            if (errorCount > maxErrorCount)
                                DisconnectFromServer();
                            break;
                    }

                    break;
                // Both branches disconnect and reload scene 0 at once, without going through the
                // error counter; they differ only in the log text.
                case ErrorCode.InvalidOperation:
                    if (PhotonNetwork.Server == ServerConnection.NameServer) {
                        if (showDebugMessages)
                            Debug.LogErrorFormat("WebRPC not supported on NameServer. {0}", response.DebugMessage);
                        DisconnectFromServer();
                        SceneManager.LoadScene(0);
                    } else {
                        if (showDebugMessages)
                            Debug.LogErrorFormat("WebRPC not properly configured or not configured at all. {0}", response.DebugMessage);
                        DisconnectFromServer();
                        SceneManager.LoadScene(0);
                    }
                    break;
                case ErrorCode.ExternalHttpCallFailed:
                    if (showDebugMessages)
                        Debug.LogErrorFormat("WebRPC call failed as request could not be sent to the server. {0}",
                            response.DebugMessage);
                    errorCount++;

                    if (errorCount > maxErrorCount) {
                        DisconnectFromServer();
                        SceneManager.LoadScene(0);
                    }
                    break;
                case ErrorCode.HttpLimitReached:
                    if (showDebugMessages)
                        Debug.LogErrorFormat("WebRPCs rate limit exceeded: {0}", response.DebugMessage);
                    errorCount++;

                    if (errorCount > maxErrorCount) {
                        DisconnectFromServer();
                        SceneManager.LoadScene(0);
                    }
                    break;
                default:
                    if (showDebugMessages)
                        Debug.LogErrorFormat("Unexpected error, {0} {1}", response.ReturnCode, response.DebugMessage);
                    errorCount++;

                    if (errorCount > maxErrorCount) {
                        DisconnectFromServer();
                        SceneManager.LoadScene(0);
                    }
                    break;
            }
        }

        /// <summary>
        /// Success callbacks are queued only when both a method name and a target object are given.
        /// </summary>
        public void WebRpcCall (string methodName, Dictionary<string, object> parameters = null, bool sendAuthCookieIfAny = true,
            string successCallbackFuncName = null, object successCallbackObject = null) {
            if (string.IsNullOrEmpty(methodName)) {
                if (showDebugMessages)
                    Debug.LogError("WebRpc method name must not be null nor empty");
                errorCount++;

                if (errorCount > maxErrorCount) {
                    DisconnectFromServer();
                    SceneManager.LoadScene(0);
                }
                return;
            }

            if (parameters != null) {
                // The caller's dictionary is changed in place and must not already hold
                // "requestId" or "prefix", since Dictionary.Add throws on a duplicate key.
                parameters.Add("requestId", webrpcRequestIndex);
                parameters.Add("prefix", appPrefix);
            } else
                parameters = new Dictionary<string, object> {{"requestId", webrpcRequestIndex}, {"prefix", appPrefix}};

            // PhotonNetwork.WebRpc returns false when the request could not be queued for sending.
            if (!PhotonNetwork.WebRpc(methodName, parameters, sendAuthCookieIfAny)) {
                if (showDebugMessages)
                    Debug.LogErrorFormat(
                        "Error sending WebRPC \"{0}\" (\"{1}\") request, check the previous error logs for more details",
                        methodName, parameters);
                errorCount++;

                if (errorCount > maxErrorCount) {
                    DisconnectFromServer();
                    SceneManager.LoadScene(0);
                }
            }

            // Increment the request index, so every request carries its own id
            try {webrpcRequestIndex++;} catch {webrpcRequestIndex = 0;}
            // Check if the callback and the object that requested this WebRPC are not empty
            if (successCallbackObject == null || successCallbackFuncName == null) return;
            // Add this method to a queue to be called when the response is received
            WebRpcRequestCallbackQueue.Add(new WebRpcCallbackQueue((int)parameters["requestId"], successCallbackFuncName, successCallbackObject));
        }

        /// <summary>
        /// Each cause sets an error message, tries a rejoin, or stays silent; then, unless the case
        /// returned early, the client quits or goes back to scene 0.
        /// </summary>
        public override void OnDisconnected(DisconnectCause cause) {
            switch (cause) {
                case DisconnectCause.DisconnectByClientLogic:
                    break;
                case DisconnectCause.CustomAuthenticationFailed:
                    break;
                case DisconnectCause.DnsExceptionOnConnect:
                    SetError("Non è possibile raggiungere il server. (Probabilmente la connessione a internet è assente)");
                    break;
                case DisconnectCause.ServerTimeout:
                    SetError("Il server non è al momento disponibile, ti invitiamo a riprovare più tardi");
                    break;
                case DisconnectCause.ClientTimeout:
                    // Returns at once, so the client stays in its current scene while the rejoin
                    // is attempted.
                    PhotonNetwork.ReconnectAndRejoin();
                    return;
                // In case the connection can't be established
                case DisconnectCause.Exception:
                    SetError("Non è possibile raggiungere il server.");
                    break;
                case DisconnectCause.ExceptionOnConnect:
                    // Unlike ClientTimeout this breaks, so the scene 0 load below still runs after
                    // the rejoin has been requested.
                    PhotonNetwork.ReconnectAndRejoin();
                    break;
                default:
                    SetError($"Errore indefinito. ({cause})");
                    break;
            }

            // In the login scene the menu is updated right away; elsewhere the text is stored for
            // the login screen to show after the reload below.
            void SetError (string error) {
                if (SceneManager.GetActiveScene().buildIndex == 0)
                {
                    LoginMenu loginMenu = FindObjectOfType<LoginMenu>();
                    StartCoroutine(loginMenu.SetErrorText(error));
                    loginMenu.SwitchLoginScreen(LoginScreen.Access);
                }
                else
                    errorText = error;
            }

            if (quitApplication)
                Application.Quit();

            // Load the login screen if the player isn't there
            int i = SceneManager.GetActiveScene().buildIndex;
            // A build index of -1 means the active scene is not in the build settings; it is sent
            // back to scene 0 as well.
            if (i > 0 || i == -1)
                SceneManager.LoadScene(0);
        }

        public override void OnJoinedRoom () {
            base.OnJoinedRoom();

            // Only the first player in the room loads the scene; later joiners follow the master
            // through AutomaticallySyncScene.
            if (PhotonNetwork.CurrentRoom.PlayerCount == 1)
                PhotonNetwork.LoadLevel(activeSceneName);

            // PlayerListOthers leaves out the local player; the enter and leave callbacks below
            // refresh the same array.
            playerList = PhotonNetwork.PlayerListOthers;
        }

        public override void OnJoinRoomFailed (short returnCode, string message) {
            base.OnJoinRoomFailed(returnCode, message);

            switch (returnCode) {
                // The rejoined room no longer holds this player: if an InfoSede asset exists for the
                // current scene, the room is created or joined anew, otherwise the client disconnects.
                case ErrorCode.JoinFailedWithRejoinerNotFound:
                    // The scene name doubles as the resource path under "InfoSede/", so that asset
                    // must share the scene's name.
                    InfoSede info = Resources.Load<InfoSede>("InfoSede/" + activeSceneName);
                    if (info)
                        CreateOrJoinRoom(new RedirectRoomInfo(activeSceneName, info));
                    else
                        DisconnectFromServer("Connessione scaduta");
                    break;
                case ErrorCode.JoinFailedPeerAlreadyJoined:
                    DisconnectFromServer("Si è verificato un errore sconosciuto, riprova");
                    break;
                default:
                    DisconnectFromServer("Si è verificato un errore sconosciuto, riprova");
                    break;
            }

            // Logged for every failure, whichever branch ran.
            Debug.LogError(message + string.Format("\n return code: {0}", returnCode));
        }

        public override void OnLeftRoom () {
            // Set by ExitRoom and LoadLevel, so a room left without one of those calls does not
            // load the menu here.
            if (leaveRoom)
                PhotonNetwork.LoadLevel("MainMenu");
        }

        public override void OnPlayerEnteredRoom (Photon.Realtime.Player newPlayer) {
            base.OnPlayerEnteredRoom(newPlayer);
            playerList = PhotonNetwork.PlayerListOthers;
        }

        public override void OnPlayerLeftRoom (Photon.Realtime.Player otherPlayer) {
            base.OnPlayerLeftRoom(otherPlayer);

            playerList = PhotonNetwork.PlayerListOthers;
        }

        public override void OnCustomAuthenticationResponse(Dictionary<string, object> data) {
            base.OnCustomAuthenticationResponse(data);

            // Expects a "UserId" entry holding an integer; int.Parse throws on anything else.
            userID = int.Parse(data["UserId"].ToString());
        }
        #endregion

        #region Helper Functions

        /// <summary>
        /// The try absorbs the exception when no player is set. PhotonNetwork.Disconnect reports
        /// DisconnectByClientLogic, so OnDisconnected keeps this message and only reloads scene 0.
        /// </summary>
        public void DisconnectFromServer (string message = "") {
            try {
                player.enabled = false;
            }
            catch { }
            errorText = message;
            PhotonNetwork.Disconnect();
        }

        public static void ExitRoom () {
            // Unlike DisconnectFromServer there is no guard, so player must be set before this is
            // called.
            player.enabled = false;
            leaveRoom = true;
            PhotonNetwork.LeaveRoom();
        }

        /// <summary>
        /// Empty hook that subclasses override to read successful WebRPC replies.
        /// </summary>
        protected virtual void GetBrushFromSedeResponse (WebRpcResponse webRpcResponse) { }

        #endregion

        #region Static 

        /// <summary>
        /// PhotonNetwork.NickName must be set before this is called, because it is sent as the
        /// username; when already connected nothing happens.
        /// </summary>
        public static void ConnectToMaster (string email, AppSettings appSettings) {
            if (!PhotonNetwork.IsConnected) {
                // Set up authentication variables
                PhotonNetwork.AuthValues = new AuthenticationValues();
                PhotonNetwork.AuthValues.AuthType = CustomAuthenticationType.Custom;
                // Send them to the webhook
                PhotonNetwork.AuthValues.AddAuthParameter("username", PhotonNetwork.NickName);
                PhotonNetwork.AuthValues.AddAuthParameter("email", email);
                PhotonNetwork.AuthValues.AddAuthParameter("prefix", appPrefix);
                PhotonNetwork.AuthValues.AddAuthParameter("version", Application.version);

                PhotonNetwork.ConnectUsingSettings(appSettings);
            }
        }

        /// <summary>
        /// The room is named after the scene, so every client heading to the same scene shares one
        /// room; OnJoinedRoom then loads that scene.
        /// </summary>
        public static void CreateOrJoinRoom (RedirectRoomInfo redirectRoomInfo) {
            // Update the scenecName this client is in
            activeSceneName = redirectRoomInfo.sceneName;

            // Join the room, named after the scene
            PhotonNetwork.JoinOrCreateRoom(activeSceneName, redirectRoomInfo.roomOptions, TypedLobby.Default);
        }

        /// <summary>
        /// The redirect target is stored for later use; ExitRoom sets leaveRoom as well, and
        /// leaving the room then loads "MainMenu".
        /// </summary>
        public static void LoadLevel (RedirectRoomInfo info) {
            leaveRoom = true;
            redirectToLevel = info;
            ExitRoom();
        }
        #endregion
    }

    /// <summary>
    /// One pending success callback: the request id, the public method name to look up by
    /// reflection, and the object that owns it.
    /// </summary>
    [System.Serializable]
    public class WebRpcCallbackQueue
    {
        public int requestId;
        public string methodName;
        public object methodObject;

        public WebRpcCallbackQueue(int id, string method, object obj) {
            requestId = id;
            methodName = method;
            methodObject = obj;
        }
    }
    [System.Serializable]
    public class RedirectRoomInfo {
        public string sceneName;
        public InfoSede infoSede;
        public RoomOptions roomOptions;

        public RedirectRoomInfo () { }

        public RedirectRoomInfo (string name, InfoSede info) {
            sceneName = name;
            infoSede = info;
            // EmptyRoomTtl is in milliseconds, so an empty room is kept for 10 seconds;
            // PublishUserId exposes each player's user id to the others.
            roomOptions = new RoomOptions() { PublishUserId = true, IsOpen = true, IsVisible = true, EmptyRoomTtl = 10000 };
        }

        public RedirectRoomInfo (string name, InfoSede info, RoomOptions options) {
            sceneName = name;
            infoSede = info;
            roomOptions = options;
        }
    }
}
