using System;
using UnityEngine;
using UnityEngine.InputSystem.EnhancedTouch;
using Touch = UnityEngine.InputSystem.EnhancedTouch.Touch;

namespace MetaversePack.Runtime
{
    public class VirtualGamepadControls : MonoBehaviour
    {
        [SerializeField]
        private FloatingJoystick joystick;
        [Header("Questo gameobject viene eliminato automaticamente se non si è su  un dispositivo mobile ")]
        [SerializeField]
        private Vector2 joystickSize = new Vector2(300, 300);

        #region Events

        public static Action<Vector2> OnVirtualGamepadMove;
        public static Action<Vector2> OnVirtualGamepadView;

        #endregion Events

        #region Values

        // The finger that will handle the movement
        private Finger movementFinger;

        // The actual variable that will contains the movement amount
        private Vector2 movementAmount;

        // The finger that will handle the views
        private Finger viewFinger;

        // The actual view's delta
        private Vector2 viewDelta;

        // The view's last touch position
        private Vector2 viewStartPosition;

        // Field used to expose the GamepadControls singletone instance
        private static VirtualGamepadControls instance;

        #endregion Values

        #region Unity Callbacks

        void Awake()
        {
            if (!Application.isMobilePlatform) Destroy(gameObject);
            //Update variables for buttons display bug
            //Update the knob parent rect
            joystick.knobParentRectTransform = joystick.knob.transform.parent.GetComponent<RectTransform>();
            //Disable the joystick
            joystick.gameObject.SetActive(false);
            //Save the instance
            instance = this;
        }

        void OnEnable()
        {
            // Activate enhanced touch (necessary to use touch simulation from the Touch Controller)
            EnhancedTouchSupport.Enable();
            // Register to onto finger down event
            Touch.onFingerDown += HandleFingerDown;
            // Register to the finger up event
            Touch.onFingerUp += HandleFingerUp;
            // Register to the finger move event
            Touch.onFingerMove += HandleFingerMove;
        }

        void OnDisable()
        {
            // Deregister to onto finger down event
            Touch.onFingerDown -= HandleFingerDown;
            // Deregister to the finger up event
            Touch.onFingerUp -= HandleFingerUp;
            // Deregister to the finger move event
            Touch.onFingerMove -= HandleFingerMove;
            // Deactivate enhanced touch
            EnhancedTouchSupport.Disable();
        }

        #endregion Unity Callbacks

        #region Control Handling

        // Used to perform movement input update using the joystick
        private void HandleFingerMove(Finger movedFinger)
        {
            // Check if the moved finger is the one that handle movement or the one that handle the view
            if (movedFinger == movementFinger)
            {
                float maxMovement = joystickSize.x / 1.2f;
                float halfSize = joystickSize.x / 2f;
                // Calculate the screen point using the finger position
                Vector2 position = ScreenPointToAnchoredPosition(movedFinger.currentTouch.screenPosition, joystick.knobParentRectTransform);
                Vector2 touchPosition;

                if (Vector2.Distance(position, joystick.knobParentRectTransform.anchoredPosition) > maxMovement)
                {
                    touchPosition = (position - joystick.knobParentRectTransform.anchoredPosition).normalized * maxMovement;
                }
                else
                {
                    touchPosition = position - joystick.knobParentRectTransform.anchoredPosition;
                }

                // Move the knob
                joystick.knob.anchoredPosition = touchPosition;
                // Update the movement amount, at most 1
                movementAmount = Vector2.ClampMagnitude(touchPosition / halfSize, 1f);
                // Invoke the movement update
                OnVirtualGamepadMove?.Invoke(movementAmount);
            }
            else if (viewFinger == movedFinger)
            {
                if (movedFinger.screenPosition != viewStartPosition)
                {
                    // Compute the view delta
                    viewDelta = movedFinger.screenPosition - viewStartPosition;
                    // Update the start position
                    viewStartPosition = movedFinger.screenPosition;
                    // Invoke the movement view
                    OnVirtualGamepadView?.Invoke(viewDelta);
                }
            }
        }

        // Used to check if one of the handled finger was released
        private void HandleFingerUp(Finger lostFinger)
        {
            // Check if the lost finger is handling movement or view
            if (lostFinger == movementFinger)
            {
                // Remove the finger from the input
                movementFinger = null;
                // Reset the knob position
                joystick.knob.anchoredPosition = Vector2.zero;
                // Deactivate the joystick
                joystick.gameObject.SetActive(false);
                // Update the movement amount
                movementAmount = Vector2.zero;
                // Invoke the update
                OnVirtualGamepadMove?.Invoke(movementAmount);
            }
            else if (viewFinger == lostFinger)
            {
                // Reset the finger that is handling the view
                viewFinger = null;
                // Reset the view delta
                viewDelta = Vector2.zero;
            }
        }

        // Used to check if one of the finger is touching the screen
        private void HandleFingerDown(Finger touchedFinger)
        {
            if (!Player.localPlayerInstance.controlsEnabled)
            {
                return;
            }

            // Check if the movement input is already handled and the finger is default in the movement side
            if (movementFinger == null && touchedFinger.screenPosition.x <= Screen.width / 2f)
            {
                // Setup the finger that will handle the movement
                movementFinger = touchedFinger;
                // Reset the movement amount
                movementAmount = Vector2.zero;
                // Activate the gameobject
                joystick.gameObject.SetActive(true);
                // Update the joystick border size
                joystick.virtualJoystickBorderRectTransform.sizeDelta = joystickSize;
                // Move the joystick
                joystick.virtualJoystickBorderRectTransform.position = ClampStartPosition(touchedFinger.screenPosition);
            }
            else if (viewFinger == null && touchedFinger.screenPosition.x > Screen.width / 2f)
            {
                // Setup the finger that will handle the view
                viewFinger = touchedFinger;
                // Save the start position of the touch
                viewStartPosition = touchedFinger.screenPosition;
                // Reset the view delta
                viewDelta = Vector2.zero;
            }

            Vector2 ClampStartPosition(Vector2 startPosition)
            {
                if (startPosition.x < joystickSize.x / 2)
                {
                    startPosition.x = joystickSize.x / 2;
                }

                if (startPosition.y < joystickSize.y / 2)
                {
                    startPosition.y = joystickSize.y / 2;
                }
                else if (startPosition.y > Screen.height - joystickSize.y / 2)
                {
                    startPosition.y = Screen.height - joystickSize.y / 2;
                }

                return startPosition;
            }
        }

        #endregion Control Handling

        #region Utils

        private Vector2 ScreenPointToAnchoredPosition(Vector2 point, RectTransform rectParent)
        {
            Vector2 localPoint = Vector2.zero;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(rectParent, point, null, out localPoint);
            return localPoint;
        }

        public static void Enable()
        {
            instance.enabled = true;
        }

        public static void Disable()
        {
            instance.enabled = false;
        }

        #endregion Utils
    }

    [Serializable]
    public class FloatingJoystick
    {
        [HideInInspector]
        public RectTransform knobParentRectTransform;

        public GameObject gameObject => virtualJoystickBorderRectTransform.gameObject;

        #region Components

        public RectTransform virtualJoystickBorderRectTransform;

        public RectTransform knob;

        #endregion Components
    }
}
