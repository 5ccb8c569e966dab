/*
 * Shows an interaction hint while the local player stands inside this trigger and, while the hint
 * is up, subscribes OpenInfobox to the shared interaction event. Opening turns off player controls
 * and hands this box's data to the in-game menu. Closing reverses each of those steps.
 */
using NormelorUtility;
using UnityEngine;

namespace MetaversePack.Runtime {
    public class InfoboxTrigger : MonoBehaviour {
        public InfoboxData infoboxData;
        [SerializeField] private GameObject buttonInteractionPanel;
        private Player player;

        private CanvasGroup hintButtonCG;
        
        private void Awake() {
            // Needs an InfoboxLoader on the same object, whose hint canvas group this trigger
            // fades.
            hintButtonCG = GetComponent<InfoboxLoader>().hintButtonCG;
        }

        private void Start() {
            // The player is found as the root of the main camera's hierarchy, so the camera must
            // sit under the player object.
            player = Camera.main.transform.root.gameObject.GetComponent<Player>();

            ButtonHintManager.instance.SubscribeToEvent(hintButtonCG.gameObject);
            Utility.FadeCanvasGroup(hintButtonCG, 0, 0.1f, this);
        }

        private void OnTriggerEnter(Collider other) {
            // Only the local player's own collider shows the hint and subscribes, so remote
            // avatars do not trigger it, nor do colliders without a PhotonView.
            if (other.TryGetComponent(out Photon.Pun.PhotonView view) && view.IsMine) {
                Utility.FadeCanvasGroup(hintButtonCG, 1, 0.2f, this);
                InteractionManager.ActivateInteraction += OpenInfobox;
            }
        }

        private void OnTriggerExit(Collider other) {
            if (other.TryGetComponent(out Photon.Pun.PhotonView view) && view.IsMine) {
                Utility.FadeCanvasGroup(hintButtonCG, 0, 0.2f, this);
                InteractionManager.ActivateInteraction -= OpenInfobox;
            }
        }

        // The static interaction event must not keep a destroyed trigger.
        private void OnDestroy() {
            InteractionManager.ActivateInteraction -= OpenInfobox;
        }

        public virtual void OpenInfobox() {
            player.ToggleControls(false);
            buttonInteractionPanel.SetActive(false);
            InGameMenu.OnInfoboxPanelEnter?.Invoke(infoboxData, this);
            // Unsubscribes while the box is open, so pressing the button again cannot open it a
            // second time; CloseInfobox subscribes it again.
            InteractionManager.ActivateInteraction -= OpenInfobox;
            InteractionManager.interactionActive = true;
        }

        public virtual void CloseInfobox() {
            InGameMenu.OnInfoboxPanelExit?.Invoke();

            buttonInteractionPanel.SetActive(true);
            InteractionManager.ActivateInteraction += OpenInfobox;
            InteractionManager.interactionActive = false;

            // Controls come back last, after the panel and the subscription are restored.
            player.ToggleControls(true);
        }
    }
}
