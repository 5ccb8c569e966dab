/*
 * Static events are bridged to the enabled menu instance. OnEnable adds the handlers and OnDisable
 * removes them, so raising OnSwitchHUD, OnInfoboxPanelEnter, OnInfoboxPanelExit or OnMenuEnter
 * reaches the menu only while it is enabled. OnSwitchHUD also reaches ButtonHintManager.
 */
using System;
using UnityEngine;

namespace MetaversePack.Runtime {
    /// <summary>
    /// The in-game menu: the HUD, the menu panel with its meta classroom panel, and the open infobox.
    /// </summary>
    public class InGameMenu : MonoBehaviour {
        public static InGameMenu instance;

        public static Action<bool> OnSwitchHUD;
        public static Action<InfoboxData, InfoboxTrigger> OnInfoboxPanelEnter;
        public static Action OnInfoboxPanelExit;
        public static Action OnMenuEnter;

        [SerializeField] private GameObject hud;
        [SerializeField] private GameObject menuPanel;
        [SerializeField] private GameObject metaClassroomPanel;

        private InfoboxLoader openInfobox;

        private void Awake() {
            instance = this;
        }

        private void OnEnable() {
            OnSwitchHUD += SwitchHUD;
            OnInfoboxPanelEnter += InfoboxPanelEnter;
            OnInfoboxPanelExit += InfoboxPanelExit;
            OnMenuEnter += MenuEnter;
        }

        private void OnDisable() {
            OnSwitchHUD -= SwitchHUD;
            OnInfoboxPanelEnter -= InfoboxPanelEnter;
            OnInfoboxPanelExit -= InfoboxPanelExit;
            OnMenuEnter -= MenuEnter;
        }

        private void SwitchHUD(bool show) {
            hud.SetActive(show);
        }

        private void InfoboxPanelEnter(InfoboxData infoboxData, InfoboxTrigger infoboxTrigger) {
            // The loader is taken from the trigger's own GameObject, as Scenes.Infobox builds it,
            // and is remembered for the exit event.
            openInfobox = infoboxTrigger.GetComponent<InfoboxLoader>();
            openInfobox.LoadInfobox(infoboxData, infoboxTrigger);
            openInfobox.isOpen = true;
        }

        private void InfoboxPanelExit() {
            // Exit only clears the isOpen flag and does not hide a panel. The Unity null check
            // skips it when no infobox was ever opened.
            if (openInfobox)
                openInfobox.isOpen = false;
        }

        private void MenuEnter() {
            menuPanel.SetActive(true);
            // The menu also turns off the local player's controls, so it needs a local player in
            // the scene.
            Player.localPlayerInstance.ToggleControls(false);
        }

        public void OpenMetaClassroom() {
            metaClassroomPanel.SetActive(true);
        }
    }
}
