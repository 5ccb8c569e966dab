// Stand-in for Unity's UI, Events, EventSystems and Video: plain components that keep what is set on
// them (no rendering); events call their listeners.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    [Serializable]
    public class UnityEvent
    {
        [NonSerialized] private List<UnityAction> listeners = new();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void RemoveAllListeners() => listeners.Clear();
        public void Invoke() { foreach (var l in listeners.ToList()) l(); }
    }

    [Serializable]
    public class UnityEvent<T0>
    {
        [NonSerialized] private List<UnityAction<T0>> listeners = new();
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void RemoveAllListeners() => listeners.Clear();
        public void Invoke(T0 arg) { foreach (var l in listeners.ToList()) l(arg); }
    }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData { }
    public interface IPointerEnterHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler { void OnPointerExit(PointerEventData eventData); }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        /// <summary>The alpha and colour that the last cross-fades aim at.</summary>
        public float fadeAlpha = 1;
        public Color fadeColor = Color.white;
        /// <summary>
        /// The target is recorded at once, and the duration and time-scale flag are ignored in this
        /// stub, unlike Unity, which tweens the canvas renderer's colour over the duration and
        /// leaves the color field as it was.
        /// </summary>
        public void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) => fadeAlpha = alpha;
        public void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) => fadeColor = targetColor;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
        public override string ToString() => $"sprite {sprite?.name ?? "none"}";
    }

    public class RawImage : Graphic
    {
        public Texture texture;
        public override string ToString() => $"texture {texture?.ToString() ?? "none"}";
    }

    public class Selectable : Behaviour
    {
        public bool interactable = true;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new();
        public override string ToString() => interactable ? "button" : "button (not interactable)";
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public Direction direction;
        [SerializeField] private float m_Value;
        /// <summary>
        /// Only clamping happens here, unlike Unity's Scrollbar, whose value setter also invokes
        /// onValueChanged.
        /// </summary>
        public float value { get => m_Value; set => m_Value = Mathf.Clamp01(value); }
        public override string ToString() => $"scrollbar {direction} value {value:0.###}";
    }

    public class ScrollRect : Behaviour
    {
        public RectTransform content;
    }

    public class HorizontalLayoutGroup : Behaviour
    {
        public RectOffset padding = new();
    }
}

namespace UnityEngine.Video
{
    public class VideoPlayer : Behaviour
    {
        public string url;
        public RenderTexture targetTexture;
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
        public override string ToString() => isPlaying ? $"playing {url} into {targetTexture}" : "stopped";
    }
}
