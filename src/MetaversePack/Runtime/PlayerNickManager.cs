using UnityEngine;
using UnityEngine.UI;

using TMPro;

using Photon.Pun;

namespace MetaversePack.Runtime
{
    //COLLEGAMENTI: Salva il nome del player e avvia la connessione quando si conferma il nickname

    public class PlayerNickManager : MonoBehaviour
    {
        public TMP_InputField nicknameField; //Campo testo dove va il nickname
        [SerializeField]
        private Button continueButton; //Bottone per andare avanti

        [SerializeField]
        private bool tutorAccess = false;

        //Testo da salvarsi nel PlayerPrefs
        const string PLAYER_PREFS_NICKNAME_KEY = "PlayerName";

        void Awake()
        {
            SetUpInputField();
            // Also runs when no nickname is saved, so the continue button then starts disabled.
            CheckEmptyInputField();
        }

        void Start()
        {
            nicknameField.onSubmit.AddListener(OnSubmit);
        }

        public void OnSubmit(string value)
        {
            SavePlayerNickname();

            // The nickname goes to PhotonNetwork.NickName before the connection starts. A
            // LoginMenu must exist in the scene.
            FindObjectOfType<LoginMenu>().ConnectToMaster();
        }

        void SetUpInputField() //Modifica la stringa inziale per farla comparire nel campo di input
        {
            if (PlayerPrefs.HasKey(PLAYER_PREFS_NICKNAME_KEY))
            {
                string defaultName = PlayerPrefs.GetString(PLAYER_PREFS_NICKNAME_KEY);
                nicknameField.text = defaultName;
                CheckEmptyInputField();
            }
        }

        public void CheckEmptyInputField()
        {
            continueButton.interactable = !string.IsNullOrEmpty(nicknameField.text);
        }

        public virtual void SavePlayerNickname() //Salvataggio del nickname
        {
            string nickname = nicknameField.text;

            PhotonNetwork.NickName = nickname;

            // With tutor access the name is used for this session only, and the saved one stays
            // for the next launch.
            if (!tutorAccess)
            {
                PlayerPrefs.SetString(PLAYER_PREFS_NICKNAME_KEY, nickname);
            }
        }
    }
}
