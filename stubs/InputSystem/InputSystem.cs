// Stand-in for Unity's Input System: actions fired by the host by name, the mouse, and enhanced
// touch fingers fed by the host.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    public class InputAction
    {
        internal static readonly List<InputAction> all = new();
        private object value;
        private bool pressed;

        public string name { get; }
        public bool enabled { get; private set; }
        public event Action<CallbackContext> started, performed, canceled;

        public InputAction(string name) => this.name = name;

        public void Enable()
        {
            if (enabled) return;
            enabled = true;
            all.Add(this);
        }

        /// <summary>
        /// Unity cancels an action in progress on Disable. Here no canceled fires and pressed stays
        /// set, so once re-enabled a held action gets no started on the next Press.
        /// </summary>
        public void Disable()
        {
            enabled = false;
            all.Remove(this);
        }

        public struct CallbackContext
        {
            internal object value;
            /// <summary>
            /// A value of another type gives default here, whereas Unity throws.
            /// </summary>
            public T ReadValue<T>() where T : struct => value is T t ? t : default;
        }

        /// <summary>The host presses every enabled action of that name: started, then performed.</summary>
        public static void Press(string actionName, object actionValue)
        {
            foreach (var a in all.Where(a => a.name == actionName).ToList())
            {
                a.value = actionValue;
                if (!a.pressed) a.started?.Invoke(new CallbackContext { value = actionValue });
                a.pressed = true;
                a.performed?.Invoke(new CallbackContext { value = actionValue });
            }
        }

        public static void Release(string actionName)
        {
            foreach (var a in all.Where(a => a.name == actionName && a.pressed).ToList())
            {
                a.pressed = false;
                a.canceled?.Invoke(new CallbackContext { value = a.value is Vector2 ? Vector2.zero : null });
            }
        }
    }

    public class Vector2Control
    {
        internal Vector2 value;
        public Vector2 ReadValue() => value;
    }

    public class Mouse
    {
        /// <summary>
        /// Never null here, and the position starts at the screen centre, whereas in Unity current
        /// is null when no mouse is present.
        /// </summary>
        public static Mouse current { get; private set; } = new();
        public readonly Vector2Control position = new() { value = new Vector2(Screen.width / 2f, Screen.height / 2f) };
        public void WarpCursorPosition(Vector2 position) => this.position.value = position;
        internal static void Reset() => current = new Mouse();
    }
}

namespace UnityEngine.InputSystem.EnhancedTouch
{
    public static class EnhancedTouchSupport
    {
        public static bool enabled { get; private set; }
        public static void Enable() => enabled = true;
        public static void Disable() => enabled = false;
    }

    public class Finger
    {
        public int index { get; internal set; }
        public Vector2 screenPosition { get; internal set; }
        public Touch currentTouch => new() { screenPosition = screenPosition };
    }

    public struct Touch
    {
        private static readonly Dictionary<int, Finger> fingers = new();
        public Vector2 screenPosition { get; internal set; }
        public static event Action<Finger> onFingerDown, onFingerUp, onFingerMove;

        internal static void Reset()
        {
            fingers.Clear();
            onFingerDown = onFingerUp = onFingerMove = null;
        }

        /// <summary>The host's finger: "down", "move" or "up", with its id and screen position.</summary>
        public static void Feed(string phase, int id, Vector2 position)
        {
            if (!EnhancedTouchSupport.enabled) return;
            if (!fingers.TryGetValue(id, out var finger))
            {
                if (phase != "down") return;
                fingers[id] = finger = new Finger { index = id };
            }
            finger.screenPosition = position;
            if (phase == "down") onFingerDown?.Invoke(finger);
            else if (phase == "move") onFingerMove?.Invoke(finger);
            else
            {
                fingers.Remove(id);
                onFingerUp?.Invoke(finger);
            }
        }
    }
}
