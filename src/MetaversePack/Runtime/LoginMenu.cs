/*
 * Runs the login screen of a Photon-based client. Start shows any message left in
 * ConnectionStabilizer, restores the saved email, and uses ConnectionStabilizer.leaveRoom,
 * ConnectionStabilizer.redirectToLevel and the connection state to pick a screen: reconnect, stage
 * selector or access. ConnectToMaster checks the email and nickname, fetches Photon app ids from a
 * web server, then hands the connection to ConnectionStabilizer. OnConnectedToMaster then loads
 * either the pending redirect level or the hub. Loading a level waits for the master-server state
 * before creating or joining a room. Messages reach the player through the SetErrorText coroutine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Runtime.Serialization.Formatters.Binary;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using UnityEngine.Networking;
using UnityEngine.Events;

using TMPro;

using Photon.Pun;
using Photon.Realtime;

using Newtonsoft.Json;

namespace MetaversePack.Runtime
{
    public class LoginMenu : MonoBehaviourPunCallbacks
    {
        /// <summary>
        /// Sent as the Authorization header value of the POST made in GetPhotonAppSettings.
        /// </summary>
        private const string APP_DATA_POST_TOKEN = "Bearer YOUR_APP_DATA_POST_TOKEN";

        /// <summary>
        /// Static, so it is shared by every LoginMenu; each ConnectToMaster call overwrites it,
        /// with null when the fetch was refused.
        /// </summary>
        private static AppSettings appSettings;

        [SerializeField]
        protected Image loading;
        [SerializeField]
        protected GameObject accessPanel;
        [SerializeField]
        protected GameObject connectingPanel;
        [SerializeField]
        protected GameObject redirectPanel;
        [SerializeField]
        protected GameObject stageSelectorPanel;
        /// <summary>
        /// BackToLevelSelection switches the four sub-panels below, leaving only the description
        /// visible.
        /// </summary>
        [Header("Sottopannelli Stage Selector Panel")]
        [SerializeField]
        protected GameObject descrizioneStage;
        [SerializeField]
        protected GameObject avvisoDownloadStage;
        [SerializeField]
        protected GameObject downloadStage;
        [SerializeField]
        protected GameObject erroreDownloadStage;
        [SerializeField, Tooltip("Tempo di timeout per il tentativo di connessione (in secondi)")]
        protected float timeoutTimer = 20;
        [Space]
        [SerializeField, Tooltip("Pannello del title che si vede solo nelle schermate Connecting, Redirect e Stage Selector")]
        protected GameObject titlePanel;
        /// <summary>
        /// Every label gets the same text in SetErrorText; the hiding and the click action work
        /// only when the label has a parent CanvasGroup that contains a Button.
        /// </summary>
        [SerializeField]
        protected TMP_Text[] errorText;
        [SerializeField]
        protected TMP_InputField email;
        [SerializeField]
        protected TMP_Text infoNomeSede;
        [SerializeField]
        protected TMP_Text infoIndirizzoSede;
        [SerializeField]
        protected TMP_Text infoDownloadText;
        [SerializeField]
        protected TMP_Text infoDownloadProgressSede;
        [Header("Hub")]
        [SerializeField]
        protected InfoSede hubWorldInfoSede;

        /// <summary>
        /// Captured in Start from the text as set in the scene, before anything in this class
        /// writes to those labels.
        /// </summary>
        protected string infoDownloadTextBase;
        protected string infoDownloadProgressSedeBase;

        /// <summary>
        /// startTimer is set when a connection or room join starts; it is cleared and timeoutClock
        /// reset on master connection, room join or authentication failure.
        /// </summary>
        protected float timeoutClock;
        protected bool startTimer;


        /// <summary>
        /// The email is saved under this key only after app settings were fetched, and it is
        /// restored in Start.
        /// </summary>
        protected const string PLAYER_PREFS_EMAIL_KEY = "PlayerEmail";

        /// <summary>
        /// Controlla se disconnettersi ed entrare nello stage selection oppure connettersi al master server
        /// </summary>
        protected virtual void Start()
        {
            // The message is trimmed and captured before the clear below, so it is shown once and
            // does not return on the next Start.
            StartCoroutine(SetErrorText(ConnectionStabilizer.errorText.Trim()));
            ConnectionStabilizer.errorText = "";

            // The email must be restored before the reconnect branch below, because
            // ConnectToMaster rejects an empty field.
            if (PlayerPrefs.HasKey(PLAYER_PREFS_EMAIL_KEY))
            {
                email.text = PlayerPrefs.GetString(PLAYER_PREFS_EMAIL_KEY);
            }

            //Se si deve disconnetersi e rientrare e non si è collegati, ci si collega
            if (ConnectionStabilizer.leaveRoom && !PhotonNetwork.IsConnected)
            {
                // Returning from a level with leaveRoom set reconnects at once, reusing the
                // restored email and the nickname that PlayerNickManager loads in its Awake.
                ConnectToMaster();
            }
            //Se si deve disconnetersi e non si deve ricollegare ad un altro livello e si è collegati, si viene messi nelle selezioni def stage
            else if (ConnectionStabilizer.redirectToLevel == null && PhotonNetwork.IsConnected)
            {
                // Already connected with no pending redirect, for example after a plain room exit,
                // the player goes straight to the stage selector.
                SwitchLoginScreen(LoginScreen.StageSelector);
            }
            //Se non si è connessi e non si viene reindirizzati, si viene messi nella schermata di accesso
            else if (ConnectionStabilizer.redirectToLevel == null)
            {
                // Fading the loading overlay and turning off its raycast target lets clicks reach
                // the access panel. With a redirect pending while connected, none of these
                // branches runs, so the overlay stays up.
                loading.CrossFadeAlpha(0, 0.5f, true);
                loading.raycastTarget = false;
            }

            infoDownloadTextBase = infoDownloadText.text;
            infoDownloadProgressSedeBase = infoDownloadProgressSede.text;

            // Frees and shows the cursor so the menu can be used with the mouse.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            // Can end in OnCustomAuthenticationFailed("1"), which also switches to the access
            // screen.
            StartCoroutine(GetStartInfoMessage());
        }

        /// <summary>
        /// <inheritdoc cref="MonoBehaviourPunCallbacks.OnConnectedToMaster"/><br/>
        /// Entra nello stage del reindirezzamento oppure nell'Hub World
        /// </summary>
        /// In realtà non viene chiamato quando questo script viene disabilitato per il caricamento di un nuovo livello
        public override void OnConnectedToMaster()
        {
            StartCoroutine(SetErrorText(""));

            // Reaching the master server ends the wait started by ConnectToMaster.
            startTimer = false;
            timeoutClock = 0;

            //Se lo script è stato abilitato dopo un reindirizzamento, si entra nella stanza di rinderizzamento
            if (ConnectionStabilizer.leaveRoom && ConnectionStabilizer.redirectToLevel != null)
            {
                // leaveRoom is cleared before loading so a later Start does not reconnect again;
                // redirectToLevel is cleared only after LoadLevel has passed it to the JoinRoom
                // coroutine.
                ConnectionStabilizer.leaveRoom = false;
                LoadLevel(ConnectionStabilizer.redirectToLevel);
                ConnectionStabilizer.redirectToLevel = null;
            }
            else
            {
                //Load the avatar url
                if (!AvatarLoaderUtility.IsAvatarLinked(out var _))
                {
                    // With no avatar linked yet, the default avatar URL is assigned before
                    // entering the hub.
                    AvatarLoaderUtility.SetNewAvatarURL(AvatarLoaderUtility.defaultAvatarUrl);
                }

                ConnectionStabilizer.leaveRoom = false;

                //Si entra nell'hubWorld
                LoadLevel(hubWorldInfoSede);
            }
        }

        /// <summary>
        /// Controlla la versione dell'applicazione, se la stessa è troppo vecchia,
        /// Altrimenti va nel caso di errore generico e ti rimanda alla schermata di accesso e ti fa visualizzare il messaggio di errore
        /// </summary>
        /// <param name="debugMessage"></param>
        public override void OnCustomAuthenticationFailed(string debugMessage)
        {
            // Any failure returns to the access screen before the message is shown.
            SwitchLoginScreen(LoginScreen.Access);

            // "1" marks an outdated application, the same code GetStartInfoMessage forwards from
            // the server; any other text is shown as the error verbatim.
            switch (debugMessage)
            {
                case "1":
                    string link = "";
                    Resources.Load<ApplicationStoreLinks>("ApplicationStoreLinks");

                    if (string.IsNullOrEmpty(link))
                    {
                        // With no store link, the player only reads that an update is needed.
                        StartCoroutine(SetErrorText("Aggiorna l'applicazione all'ultima versione per accedere"));
                    }
                    else
                    {
                        // With a link, the error label becomes clickable and opens it.
                        StartCoroutine(SetErrorText("L'applicazione non è aggiornata. Premi qui per aggiornarla", () =>
                        {
                            Application.OpenURL(link);
                        }));
                    }
                    break;
                default:
                    StartCoroutine(SetErrorText(debugMessage));
                    break;
            }

            // The failed attempt no longer counts toward the timeout.
            startTimer = false;
            timeoutClock = 0;
        }

        /// <summary>
        /// <inheritdoc cref="MonoBehaviourPunCallbacks.OnJoinedRoom"/>
        /// </summary>
        /// 
        public override void OnJoinedRoom()
        {
            // Entering the room ends the wait started by JoinRoom.
            startTimer = false;
            timeoutClock = 0;
        }

        /// <summary>
        /// Effettua la connessione al master Server
        /// </summary>
        public virtual async void ConnectToMaster()
        {
            if (email.text == "" || !Regex.Match(email.text, "([a-zA-Z0-9]{1,20})[@]([a-zA-Z0-9]{2,20})[.]([a-zA-Z0-9]{2,10})").Success)
            {
                StartCoroutine(SetErrorText("Inserisci una email valida prima di proseguire"));
                return;
            }

            // The nickname is read straight from PlayerNickManager's field, so typed text counts
            // even if it was never submitted; a PlayerNickManager must exist in the scene.
            var playerNickManager = FindObjectOfType<PlayerNickManager>();

            string playerName = playerNickManager.nicknameField.text;

            if (playerName == "")
            {
                StartCoroutine(SetErrorText("Inserisci un nickname valido prima di proseguire"));
                return;
            }

            // Compared in upper case, so "watcher" and "WaTcHeR" are refused as well.
            if (playerName.ToUpper() == "WATCHER")
            {
                StartCoroutine(SetErrorText("Il nickname \"Watcher\" non è utilizzabile"));
                return;
            }

            // As an async void method, control returns to the caller here while the request runs,
            // and the checks below resume once it completes.
            appSettings = await GetPhotonAppSettings();

            // Null comes back after an HTTP error status or a non-zero ResultCode. On a connection
            // error, the bundled settings come back instead, so login goes on with them.
            if (appSettings == null)
            {
                StartCoroutine(SetErrorText("Non è possibile raggiungere il server, riprova più tardi"));
                return;
            }

            PlayerPrefs.SetString(PLAYER_PREFS_EMAIL_KEY, email.text);
            SwitchLoginScreen(LoginScreen.Connecting);
            StartCoroutine(SetErrorText(""));
            // From here ConnectionStabilizer owns the connection; OnConnectedToMaster or
            // OnCustomAuthenticationFailed continue the flow.
            ConnectionStabilizer.ConnectToMaster(email.text, appSettings);
            startTimer = true;
        }

        public void QuitApplication()
        {
            Application.Quit();
        }

        public void BackToLogin()
        {
            // Clears the nickname and the tutor flag so the next login starts from empty input.
            FindObjectOfType<PlayerNickManager>().nicknameField.text = "";
            ConnectionStabilizer.tutorAccess = false;
            SwitchLoginScreen(LoginScreen.Access);
        }

        /// <summary>
        /// Disconnette il client dal master server e ritorna allo stato di login
        /// </summary>
        public void DisconnectAndLogin()
        {
            ConnectionStabilizer.tutorAccess = false;
            // The screen changes before the disconnect call, so the access panel is already shown
            // whatever Photon does next.
            SwitchLoginScreen(LoginScreen.Access);
            StartCoroutine(SetErrorText(""));
            PhotonNetwork.Disconnect();
        }

        #region Scene change
        /// <summary>
        /// Load the avatar customization level
        /// </summary>
        public void LoadAvatarCustomizationLevel()
        {
            // The enum value is cast to its scene build index.
            SceneManager.LoadScene((int)SceneIndexes.AvatarCustomizationLevel);
        }

        /// <summary>
        /// Carica il livello indicato nell'infoSede fornito
        /// </summary>
        /// <param name="infoSede"></param>
        public void LoadLevel(InfoSede infoSede)
        {
            // Wraps the InfoSede in a RedirectRoomInfo with its bundle name as first argument, the
            // same way PortalToLevel builds its redirect.
            ConnectionStabilizer.activeSceneName = infoSede.bundleName;
            infoNomeSede.text = infoSede.nomeSede;
            infoIndirizzoSede.text = infoSede.indirizzoSede;
            SwitchLoginScreen(LoginScreen.Redirect);
            StartCoroutine(JoinRoom(new RedirectRoomInfo(infoSede.bundleName, infoSede)));
        }

        /// <summary>
        /// Carica la scena del redirectRoomInfo indicato
        /// </summary>
        /// <param name="redirectRoomInfo"></param>
        public void LoadLevel(RedirectRoomInfo redirectRoomInfo)
        {
            // Unlike the other overload, the given RedirectRoomInfo is passed on unchanged rather
            // than rebuilt from the InfoSede.
            InfoSede infoSede = redirectRoomInfo.infoSede;
            ConnectionStabilizer.activeSceneName = infoSede.bundleName;
            infoNomeSede.text = infoSede.nomeSede;
            infoIndirizzoSede.text = infoSede.indirizzoSede;
            SwitchLoginScreen(LoginScreen.Redirect);
            StartCoroutine(JoinRoom(redirectRoomInfo));
        }

        /// <summary>
        /// Prova ad entrare nella stanza con le informazioni nel redirectRoomInfo
        /// </summary>
        /// <param name="redirectRoomInfo"></param>
        /// <returns></returns>
        IEnumerator JoinRoom(RedirectRoomInfo redirectRoomInfo)
        {
            // Waits one frame at a time, so a call made while still connecting or leaving a room
            // waits for the master-server state instead of failing.
            while (PhotonNetwork.NetworkClientState != ClientState.ConnectedToMasterServer)
            {
                yield return null; //Aspetta di entrare in uno stato che faccia entrare in una stanza
            }

            // The timeout starts only once the room request is actually sent.
            ConnectionStabilizer.CreateOrJoinRoom(redirectRoomInfo);
            startTimer = true;
        }
        #endregion

        #region Utils

        public void BackToLevelSelection()
        {
            // Restores the description sub-panel and hides the download and error ones.
            descrizioneStage.SetActive(true);
            avvisoDownloadStage.SetActive(false);
            downloadStage.SetActive(false);
            erroreDownloadStage.SetActive(false);

            // GetComponentsInChildren without arguments skips inactive objects, so buttons under
            // hidden panels keep their state.
            foreach (var button in stageSelectorPanel.GetComponentsInChildren<Button>())
            {
                button.interactable = true;
            }
        }

        /// <summary>
        /// Permette di settare l'errore scritto nella schermata
        /// </summary>
        /// <param name="error"></param>
        /// <param name="buttonAction"></param>
        /// <returns></returns>
        public IEnumerator SetErrorText(string error, Action buttonAction = null)
        {
            // The labels are written only at the end of the current frame, after that frame's
            // other updates.
            yield return new WaitForEndOfFrame();

            foreach (var text in errorText)
            {
                text.text = error;

                try
                {
                    // An empty or null message sets the group's alpha to 0, hiding it; any other
                    // text shows it.
                    var canvasGrup = text.GetComponentInParent<CanvasGroup>();

                    //Se l'errore non è null, fa comparire l'alpha a 1
                    canvasGrup.alpha = string.IsNullOrEmpty(error) ? 0 : 1;

                    //Collega l'azione al pulsante nella schermata, se presente
                    if (buttonAction == null)
                    {
                        // Without an action, clicks pass through the label and earlier click
                        // actions are removed.
                        canvasGrup.blocksRaycasts = false;
                        canvasGrup.GetComponentInChildren<Button>().onClick.RemoveAllListeners();
                    }
                    else
                    {
                        // With an action, the group blocks raycasts so its button receives the
                        // click.
                        canvasGrup.blocksRaycasts = true;
                        canvasGrup.GetComponentInChildren<Button>().onClick.AddListener(() =>
                        {
                            buttonAction?.Invoke();
                        });
                    }

                    canvasGrup.blocksRaycasts = buttonAction != null;
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Permette di cambiare schermata
        /// </summary>
        /// <param name="loginScreen"></param>
        public virtual void SwitchLoginScreen(LoginScreen loginScreen)
        {
            // LoginScreen does not override Equals, so this compares references: only the four
            // static instances match, and any other value changes nothing.
            if (Equals(loginScreen, LoginScreen.Access))
            {
                accessPanel.SetActive(true);
                connectingPanel.SetActive(false);
                redirectPanel.SetActive(false);
                stageSelectorPanel.SetActive(false);
                titlePanel.SetActive(false);
                // Only the access screen fades the loading overlay; the other screens leave it as
                // it is.
                loading.CrossFadeAlpha(0, 0.5f, true);
                loading.raycastTarget = false;
            }
            else if (Equals(loginScreen, LoginScreen.Connecting))
            {
                accessPanel.SetActive(false);
                connectingPanel.SetActive(true);
                redirectPanel.SetActive(false);
                stageSelectorPanel.SetActive(false);
                titlePanel.SetActive(true);
            }
            else if (Equals(loginScreen, LoginScreen.Redirect))
            {
                accessPanel.SetActive(false);
                connectingPanel.SetActive(false);
                redirectPanel.SetActive(true);
                stageSelectorPanel.SetActive(false);
                titlePanel.SetActive(true);
            }
            else if (Equals(loginScreen, LoginScreen.StageSelector))
            {
                accessPanel.SetActive(false);
                connectingPanel.SetActive(false);
                redirectPanel.SetActive(false);
                stageSelectorPanel.SetActive(true);
                titlePanel.SetActive(false);
            }
        }

        /// <summary>
        /// Permette di prendere l'app settings del Photon, in base al prefix dell'app
        /// </summary>
        /// <returns></returns>
        static async Task<AppSettings> GetPhotonAppSettings()
        {
            // One trailing underscore is removed, so "app_" becomes "app" and "app__" becomes
            // "app_".
            string appNamePrefix = ConnectionStabilizer.appPrefix;
            if (appNamePrefix.EndsWith("_")) //Tolgo il "_" finale
            {
                appNamePrefix = appNamePrefix.Substring(0, appNamePrefix.Length - 1);
            }

            Dictionary<string, object> dictionary = new()
            {
                { "appName", appNamePrefix }
            };
            // The request body is {"appName": prefix}.
            string jsonString = JsonConvert.SerializeObject(dictionary);
            using UnityWebRequest request = UnityWebRequest.Put("https://www.metaverse-server.example/serverSettings.php", jsonString);

            // Put is used to attach the JSON as the upload body, then the method is changed to
            // POST.
            request.method = UnityWebRequest.kHttpVerbPOST;
            request.SetRequestHeader("Authorization", APP_DATA_POST_TOKEN);
            var asyncRequest = request.SendWebRequest();

            // Yields until the request finishes so the main thread is not blocked.
            while (!asyncRequest.isDone)
            {
                await Task.Yield();
            }

            // The bundled PhotonServerSettings AppSettings object is the base, and the fetched ids
            // are written into it.
            var appSettings = Resources.Load<ServerSettings>("PhotonServerSettings").AppSettings;
            // On a connection error, the bundled settings are returned as they are, so login can
            // still go ahead.
            if (request.result == UnityWebRequest.Result.ConnectionError)
            {
                Debug.LogError($"POST App settings photon failed: {request.error}");
                return appSettings;
            }
            // An HTTP error's body need not be JSON
            if (request.result == UnityWebRequest.Result.ProtocolError)
            {
                return null;
            }

            // Success needs ResultCode 0 (a number or the string "0") and a Data entry. Data is
            // parsed again from its string form and must hold appId and voiceAppId.
            Dictionary<string, object> dataObject = JsonConvert.DeserializeObject<Dictionary<string, object>>(request.downloadHandler.text);

            if (dataObject.TryGetValue("ResultCode", out object resultCode) && int.TryParse(resultCode.ToString(), out int resultCodeInt) && resultCodeInt == 0 && dataObject.TryGetValue("Data", out object data))
            {
                Dictionary<string, object> dataDictionary = JsonConvert.DeserializeObject<Dictionary<string, object>>(data.ToString());
                appSettings.AppIdRealtime = dataDictionary["appId"].ToString();
                appSettings.AppIdVoice = dataDictionary["voiceAppId"].ToString();

                return appSettings;
            }
            else if (dataObject.TryGetValue("Message", out object message))
            {
                Debug.LogError(message);
            }

            return null;
        }

        /// <summary>
        /// Prende il Messaggio di avviso dell'applicazione
        /// </summary>
        /// <returns></returns>
        IEnumerator GetStartInfoMessage()
        {
            // JsonUtility serialises the public fields, giving {"prefix": ..., "version": ...}.
            string jsonString = JsonUtility.ToJson(new StartInfoMessageSendPayload
            {
                prefix = ConnectionStabilizer.appPrefix,
                version = Application.version
            });

            // Same Put-then-POST pattern as GetPhotonAppSettings, without an Authorization header.
            using var request = UnityWebRequest.Put("http://metaverse-server.example/getMessage.php", jsonString);

            request.SetRequestHeader("Content-Type", "application/json");
            request.method = "POST";
            request.SendWebRequest();

            while (!request.isDone)
            {
                yield return null;
            }

            // A failure is only logged; the body is still read below, and an empty body shows
            // nothing.
            if (request.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError(request.error);
            }

            var responseJson = request.downloadHandler.text;

            if (!string.IsNullOrEmpty(responseJson))
            {
                var startInfoMessages = JsonUtility.FromJson<StartInfoMessagePayload>(responseJson);
                // Code "1" is handled as an outdated application. Any other code shows Data as the
                // message, and an empty Data hides the labels.
                if (startInfoMessages.Code == "1")
                {
                    OnCustomAuthenticationFailed("1");
                }
                else
                {
                    StartCoroutine(SetErrorText(startInfoMessages.Data));
                }
            }
        }

        #endregion
    }

    /// <summary>
    /// JsonUtility fills these public fields from the response keys Code and Data.
    /// </summary>
    [Serializable]
    public class StartInfoMessagePayload
    {
        public string Code = null;
        public string Data = null;
    }

    /// <summary>
    /// Formato per l'invio
    /// </summary>
    [Serializable]
    public class StartInfoMessageSendPayload
    {
        /// <summary>
        /// Field names become the JSON keys of the request.
        /// </summary>
        public string prefix = null;
        public string version = null;
    }

    /// <summary>
    /// Versione per scegliere la schermata iniziale
    /// </summary>
    public class LoginScreen
    {
        /// <summary>
        /// Returned by ToString; the screens are compared by instance, not by this value.
        /// </summary>
        public string Value { get; private set; }

        public override string ToString()
        {
            return Value;
        }

        /// <summary>
        /// The protected constructor limits instances to the four below and to subclasses.
        /// </summary>
        protected LoginScreen(string value)
        {
            Value = value;
        }

        public static readonly LoginScreen Access = new("Access");
        public static readonly LoginScreen Connecting = new("Connecting");
        public static readonly LoginScreen Redirect = new("Redirect");
        public static readonly LoginScreen StageSelector = new("StageSelector");
    }
}
