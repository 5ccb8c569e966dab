/*
 * Lets a gamepad stick move the system mouse cursor and drive the UI scrollbar that is currently
 * registered. Input System callbacks only record the stick value and start or stop one of two
 * long-lived coroutines. Those coroutines apply the value each frame: one warps the cursor with a
 * speed that grows while the stick is held, the other moves activeScrollbar along its own axis.
 * The cursor position is cached in a static field that both the on-screen check and the coroutine
 * use.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace MetaversePack.Runtime {
    public class GamepadMenuInteractions : MonoBehaviour
    {
        /// <summary>
        /// Tests the cached position, not a fresh read, and counts the screen edges as inside: x
        /// must lie in [0, Screen.width] and y in [0, Screen.height].
        /// </summary>
        public static bool IsMouseOverGameWindow {
            get {
                return !(0f > currentMousePosition.x) && !(0f > currentMousePosition.y) && !(Screen.width < currentMousePosition.x) && !(Screen.height < currentMousePosition.y);
            }
        }

        private GameInputActions inputActions;

        private Vector2 gamepadPointerMovement;
        /// <summary>
        /// Static because IsMouseOverGameWindow is static; OnDestroy resets it to zero.
        /// </summary>
        private static Vector2 currentMousePosition;

        // Coroutines used to move around the mouse cursor and the scrollbars
        IEnumerator moveCursorCoroutine;
        Vector2 scrollValue;
        IEnumerator moveScrollbarCoroutine;

        // Reference to the scrollbar the player is currently using
        // This information comes from the ScrollbarInfos, attached to the scrollbar
        public static Scrollbar activeScrollbar;

        /// <summary>
        /// Build indices 0 and 1 have no player, so the check against the player's controls is
        /// skipped there.
        /// </summary>
        private bool isPlayerInScene;

        private void Awake() {
            inputActions = new GameInputActions();
        }

        private void Start() {
            // Initialize the current mouse position and the coroutine used to move around the cursor
            currentMousePosition = Mouse.current.position.ReadValue();
            // The same enumerator objects are started and stopped again and again, so each
            // coroutine resumes where it paused and keeps its local values.
            moveCursorCoroutine = MoveGamepadPointer();
            moveScrollbarCoroutine = MoveScrollbar();

            int sceneIndex = SceneManager.GetActiveScene().buildIndex;
            isPlayerInScene = sceneIndex != 0 && sceneIndex != 1;
        }

        public void OnEnable() {
            inputActions.Enable();

            // UI Controls
            inputActions.UI.GamepadPointer.started += OnGamepadCursorStartMove;
            inputActions.UI.GamepadPointer.performed += OnGamepadCursorMove;
            inputActions.UI.GamepadPointer.canceled += OnGamepadCursorStopMove;

            inputActions.UI.GamepadScrollbar.started += OnScrollWheelStart;
            inputActions.UI.GamepadScrollbar.performed += OnScrollWheelMove;
            inputActions.UI.GamepadScrollbar.canceled += OnScrollWheelStop;
        }

        public void OnDisable() {
            // UI Controls
            inputActions.UI.GamepadPointer.started -= OnGamepadCursorStartMove;
            inputActions.UI.GamepadPointer.performed -= OnGamepadCursorMove;
            inputActions.UI.GamepadPointer.canceled -= OnGamepadCursorStopMove;

            inputActions.UI.GamepadScrollbar.started -= OnScrollWheelStart;
            inputActions.UI.GamepadScrollbar.performed -= OnScrollWheelMove;
            inputActions.UI.GamepadScrollbar.canceled -= OnScrollWheelStop;

            inputActions.Disable();
        }

        private void OnDestroy() {
            currentMousePosition = Vector2.zero;
            activeScrollbar = null;
        }

        private void OnGamepadCursorStartMove(InputAction.CallbackContext context) {
            // The pointer takes over only while the player's own controls are off, so it does not
            // fight player input in a gameplay scene.
            if (!IsMouseOverGameWindow || !Application.isFocused || (isPlayerInScene && Player.localPlayerInstance.controlsEnabled))
                return;

            gamepadPointerMovement = context.ReadValue<Vector2>();
            // Starting from the real mouse position keeps a cursor moved by the mouse from jumping
            // back to an old cached spot.
            currentMousePosition = Mouse.current.position.ReadValue();

            currentMousePosition.x = Mathf.Clamp(currentMousePosition.x, 0f, Screen.width);
            currentMousePosition.y = Mathf.Clamp(currentMousePosition.y, 0f, Screen.height);

            StartCoroutine(moveCursorCoroutine);
        }

        private void OnGamepadCursorMove(InputAction.CallbackContext context) {
            if (!IsMouseOverGameWindow || !Application.isFocused) {
                // Leaving the window or losing focus halfway through a move stops the pointer,
                // just like releasing the stick.
                OnGamepadCursorStopMove(context);
                return;
            }

            gamepadPointerMovement = context.ReadValue<Vector2>();
        }

        private void OnGamepadCursorStopMove(InputAction.CallbackContext context) {
            gamepadPointerMovement = Vector2.zero;
            StopCoroutine(moveCursorCoroutine);
        }

        private void OnScrollWheelStart(InputAction.CallbackContext context) {
            if (!IsMouseOverGameWindow || !Application.isFocused || activeScrollbar == null)
                return;

            scrollValue = context.ReadValue<Vector2>();
            StartCoroutine(moveScrollbarCoroutine);
        }

        private void OnScrollWheelMove(InputAction.CallbackContext context) {
            if (!IsMouseOverGameWindow || !Application.isFocused || activeScrollbar == null) {
                OnScrollWheelStop(context);
                return;
            }

            scrollValue = context.ReadValue<Vector2>();
        }

        private void OnScrollWheelStop(InputAction.CallbackContext context) {
            scrollValue = Vector2.zero;
            StopCoroutine(moveScrollbarCoroutine);
        }

        private IEnumerator MoveGamepadPointer() {
            // Multiply this number with the value from the sick, to move the pointer faster
            float movementMultiplier = 30f;

            while (true) {
                if (gamepadPointerMovement != Vector2.zero) {
                    // Update the current mouse position and set the new position to the mouse
                    currentMousePosition += gamepadPointerMovement * movementMultiplier * Time.deltaTime;
                    currentMousePosition.x = Mathf.Clamp(currentMousePosition.x, 0, Screen.width);
                    currentMousePosition.y = Mathf.Clamp(currentMousePosition.y, 0, Screen.height);
                    Mouse.current.WarpCursorPosition(currentMousePosition);

                    // Increase the movement multiplier
                    movementMultiplier = Mathf.Clamp(Mathf.Pow(movementMultiplier, 1.1f + Time.deltaTime), 0, 1000f);
                } else {
                    // A centred stick sets the speed back to its starting value.
                    movementMultiplier = 30;
                }
                yield return null;
            }
        }

        private IEnumerator MoveScrollbar() {
            while (true) {
                // activeScrollbar may become null while scrolling; only the start and move events
                // check for it otherwise.
                if (scrollValue != Vector2.zero && activeScrollbar != null) {
                    Scrollbar.Direction direction = activeScrollbar.direction;
                    // Horizontal scrollbars take the stick's x and vertical ones its y, scaled by
                    // deltaTime so the rate does not depend on frame rate.
                    activeScrollbar.value += (direction == Scrollbar.Direction.LeftToRight || direction == Scrollbar.Direction.RightToLeft ? scrollValue.x : scrollValue.y) * Time.deltaTime;
                }
                yield return null;
            }
        }
    }
}
