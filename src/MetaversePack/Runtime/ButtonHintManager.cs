using System.Collections.Generic;
using UnityEngine;

namespace MetaversePack.Runtime {
    /// <summary>
    /// The button hints shown in the world: each subscribed hint is shown and hidden with the HUD.
    /// </summary>
    public class ButtonHintManager : MonoBehaviour {
        public static ButtonHintManager instance;

        private readonly List<GameObject> hints = new List<GameObject>();

        private void Awake() {
            instance = this;
        }

        private void OnEnable() {
            InGameMenu.OnSwitchHUD += SwitchHints;
        }

        private void OnDisable() {
            InGameMenu.OnSwitchHUD -= SwitchHints;
        }

        public void SubscribeToEvent(GameObject hint) {
            hints.Add(hint);
        }

        private void SwitchHints(bool show) {
            foreach (var hint in hints)
                if (hint)
                    hint.SetActive(show);
        }
    }
}
