using Photon.Pun;
using UnityEngine;

namespace MetaversePack.Runtime {
    /// <summary>
    /// The player's avatar. The one whose PhotonView is mine becomes the local player.
    /// </summary>
    public class Player : MonoBehaviour {
        public static Player localPlayerInstance;

        public bool controlsEnabled { get; private set; } = true;

        protected virtual void Awake() {
            if (GetComponent<PhotonView>().IsMine) {
                localPlayerInstance = this;
                ConnectionStabilizer.player = this;
            }
        }

        public void ToggleControls(bool value) {
            controlsEnabled = value;
        }
    }
}
