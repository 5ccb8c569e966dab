/*
 * Each performed Interact action calls one of two static callbacks: CloseActiveInteraction while
 * interactionActive is set, ActivateInteraction otherwise. Nothing here writes that flag, so it
 * only changes when other code sets it.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MetaversePack.Runtime {
    /// <summary>
    /// The interaction key: closes the active interaction while there is one, else activates the
    /// interaction in range.
    /// </summary>
    public class InteractionManager : MonoBehaviour {
        public static Action ActivateInteraction;
        public static Action CloseActiveInteraction;
        public static bool interactionActive;

        private GameInputActions inputActions;

        private void Awake() {
            inputActions = new GameInputActions();
        }

        /// <summary>
        /// Unity runs Awake before OnEnable, so inputActions already exists when it is enabled
        /// here.
        /// </summary>
        private void OnEnable() {
            inputActions.Enable();
            inputActions.UI.Interact.performed += OnInteract;
        }

        private void OnDisable() {
            inputActions.UI.Interact.performed -= OnInteract;
            inputActions.Disable();
        }

        private void OnInteract(InputAction.CallbackContext context) {
            if (interactionActive)
                CloseActiveInteraction?.Invoke();
            else
                ActivateInteraction?.Invoke();
        }
    }
}
