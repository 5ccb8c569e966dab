/*
 * Three UI input actions are created by name and grouped, so Enable and Disable on the outer
 * object switch all three together. InteractionManager owns one instance and attaches to Interact
 * between those calls.
 */
using UnityEngine.InputSystem;

namespace MetaversePack.Runtime {
    /// <summary>
    /// The game's input actions: the UI map.
    /// </summary>
    public class GameInputActions {
        public readonly UIActions UI = new UIActions();

        public void Enable() {
            UI.Enable();
        }

        public void Disable() {
            UI.Disable();
        }

        public class UIActions {
            public readonly InputAction GamepadPointer = new InputAction("UI/GamepadPointer");
            public readonly InputAction GamepadScrollbar = new InputAction("UI/GamepadScrollbar");
            public readonly InputAction Interact = new InputAction("UI/Interact");

            public void Enable() {
                GamepadPointer.Enable();
                GamepadScrollbar.Enable();
                Interact.Enable();
            }

            public void Disable() {
                GamepadPointer.Disable();
                GamepadScrollbar.Disable();
                Interact.Disable();
            }
        }
    }
}
