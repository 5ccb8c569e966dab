/*
 * Turns a scene object into a portal for the local player. When the object of a PhotonView this
 * client owns enters its trigger, it either opens the classroom menu or leaves the room with a
 * redirect to its level stored in ConnectionStabilizer. LoginMenu reads that redirect later to
 * reconnect and join the level.
 */
using UnityEngine;
using UnityEngine.UI;

using TMPro;

using Photon.Pun;

namespace MetaversePack.Runtime
{
    public class PortalToLevel : MonoBehaviour
    {
        [SerializeField]
        private InfoSede levelInfoSede = null;
        [SerializeField]
        private Sprite levelLogoSprite = null;
        [SerializeField]
        private bool metaClassroom = false;

        [Header("Campi")]
        [SerializeField]
        private TMP_Text levelTitleText = null;
        [SerializeField]
        private Image levelLogoImage = null;

        void Start()
        {
            //Se è l'aula di meta, il portale non viene aggiornato
            if (metaClassroom)
            {
                // Classroom portals keep the title and logo set in the scene.
                return;
            }

            levelTitleText.text = levelInfoSede.nomeSede;
            levelLogoImage.sprite = levelLogoSprite;
        }

        void OnTriggerEnter(Collider other)
        {
            //Questa parte viene eseguita solo se il player è quello attuale
            if (other.TryGetComponent(out PhotonView view) && view.IsMine)
            {
                // Other players' avatars also carry a PhotonView, but only the one this client
                // owns triggers the portal.
                TriggerMenu();
            }
        }

        public void TriggerMenu() //Fa partire il menu
        {
            if (metaClassroom)
            {
                OpenMetaClassMenu();
            }
            else
            {
                LoadLevel();
            }
        }

        private void OpenMetaClassMenu()
        {
            InGameMenu.OnMenuEnter?.Invoke();
            InGameMenu.instance.OpenMetaClassroom();
        }

        /// <summary>
        /// Prova a caricarsi un livello
        /// </summary>
        void LoadLevel()
        {
            // Both values must be set before ExitRoom, because LoginMenu reads them on Start and
            // on master connection to rejoin this level.
            ConnectionStabilizer.leaveRoom = true;
            ConnectionStabilizer.redirectToLevel = new RedirectRoomInfo(levelInfoSede.bundleName, levelInfoSede);
            ConnectionStabilizer.ExitRoom();
        }
    }
}
