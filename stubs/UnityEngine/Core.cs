// Stand-in for Unity's engine core: value types, attributes, Time, Screen, Application, Debug,
// PlayerPrefs, and the plain components (audio, animator, camera, colliders, canvas group).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public struct Vector2 : IEquatable<Vector2>
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0, 0);
        public float magnitude => MathF.Sqrt(x * x + y * y);
        public Vector2 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public static float Distance(Vector2 a, Vector2 b) => (a - b).magnitude;
        public static Vector2 ClampMagnitude(Vector2 v, float max) => v.magnitude > max ? v.normalized * max : v;
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
        public static Vector2 operator /(Vector2 a, float d) => new(a.x / d, a.y / d);
        public static bool operator ==(Vector2 a, Vector2 b) => (a - b).magnitude < 1e-5f;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0);
        public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
        public bool Equals(Vector2 o) => this == o;
        public override bool Equals(object o) => o is Vector2 v && this == v;
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => $"({x:0.##}, {y:0.##})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one => new(1, 1, 1);
        public override string ToString() => $"({x:0.##}, {y:0.##}, {z:0.##})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new(0, 0, 0, 1);
        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            var half = angle * MathF.PI / 360f;
            var n = MathF.Sqrt(axis.x * axis.x + axis.y * axis.y + axis.z * axis.z);
            var s = MathF.Sin(half) / n;
            return new(axis.x * s, axis.y * s, axis.z * s, MathF.Cos(half));
        }
        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y, a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x, a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        public override string ToString() => $"({x:0.###}, {y:0.###}, {z:0.###}, {w:0.###})";
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1, 1, 1);
        public override string ToString() => $"RGBA({r}, {g}, {b}, {a})";
    }

    [Serializable]
    public class RectOffset
    {
        public int left, right, top, bottom;
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
        public static float Pow(float f, float p) => MathF.Pow(f, p);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    }

    public class AnimationCurve
    {
        private readonly SortedDictionary<float, float> keys = new();
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            var curve = new AnimationCurve();
            curve.AddKey(timeStart, valueStart);
            curve.AddKey(timeEnd, valueEnd);
            return curve;
        }
        public int AddKey(float time, float value)
        {
            // An existing key at this time is overwritten and its index returned, unlike Unity,
            // which leaves the curve unchanged and returns -1.
            keys[time] = value;
            return keys.Keys.ToList().IndexOf(time);
        }
        /// <summary>Smooth steps between neighbouring keys (flat tangents), held past the ends.</summary>
        public float Evaluate(float time)
        {
            var k = keys.ToList();
            // A curve with no keys throws here, unlike Unity, which gives 0.
            if (time <= k[0].Key) return k[0].Value;
            for (var i = 1; i < k.Count; i++)
                if (time <= k[i].Key)
                {
                    var t = (time - k[i - 1].Key) / (k[i].Key - k[i - 1].Key);
                    return k[i - 1].Value + (k[i].Value - k[i - 1].Value) * t * t * (3 - 2 * t);
                }
            return k[^1].Value;
        }
    }

    public static class Time
    {
        /// <summary>
        /// Every frame lasts exactly 0.02 s, unlike Unity, where this is the measured length of the
        /// last frame.
        /// </summary>
        public static float deltaTime => 0.02f;
        public static float time { get; internal set; }
    }

    public static class Screen
    {
        public static int width = 1920, height = 1080;
    }

    public static class Application
    {
        public static string version = "1.0.0";
        public static bool isMobilePlatform;
        public static bool isFocused => true;
        /// <summary>
        /// Only sets EngineHost.QuitRequested, which ends EngineHost.Run early; no process is
        /// closed as in a Unity player.
        /// </summary>
        public static void Quit() => EngineHost.QuitRequested = true;
        /// <summary>
        /// Logs the URL instead of opening it as Unity does.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log($"[open url] {url}");
    }

    public enum CursorLockMode { None, Locked, Confined }
    public static class Cursor
    {
        public static CursorLockMode lockState;
        public static bool visible = true;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.WriteLine($"Error: {message}");
        public static void LogException(Exception e) => Console.WriteLine(Environment.GetEnvironmentVariable("STUBS_TRACE") is null ? $"Exception: {e.GetType().Name}: {e.Message}" : $"Exception: {e}");
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
        public static void LogErrorFormat(string format, params object[] args) => LogError(string.Format(format, args));
    }

    /// <summary>Kept in memory for the life of the host.</summary>
    public static class PlayerPrefs
    {
        internal static readonly Dictionary<string, object> prefs = new();
        public static bool HasKey(string key) => prefs.ContainsKey(key);
        public static string GetString(string key, string defaultValue = "") => prefs.TryGetValue(key, out var v) ? v as string ?? defaultValue : defaultValue;
        public static void SetString(string key, string value) => prefs[key] = value;
    }

    public static class LayerMask
    {
        /// <summary>
        /// Only these two names are known, unlike Unity, which looks the name up in the project's
        /// layer settings; any other name gives -1.
        /// </summary>
        public static int NameToLayer(string layerName) => layerName switch { "Default" => 0, "Interaction" => 8, _ => -1 };
    }

    public class Texture : Object
    {
        public int width, height;
    }
    public class RenderTexture : Texture
    {
        public int depth;
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; this.depth = depth; }
        public override string ToString() => $"RenderTexture {width}x{height}";
    }
    /// <summary>Art is a blank placeholder.</summary>
    public class Sprite : Object
    {
        public Sprite(string name = "blank") => this.name = name;
    }

    public class AudioClip : Object
    {
        public int samples, channels, frequency;
        public float length => frequency == 0 ? 0 : (float)samples / frequency;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
    }

    /// <summary>Plays for clip.length seconds of game time; no sound comes out.</summary>
    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        private float endsAt = -1;
        public bool isPlaying => clip && Time.time < endsAt;
        public void Play()
        {
            endsAt = Time.time + (clip ? clip.length : 0);
            if (clip) Debug.Log($"[audio] {name} plays {clip.name} ({clip.length:0.##} s)");
        }
        public void Stop() => endsAt = -1;
        public override string ToString() => isPlaying ? $"playing {clip.name} ({clip.length:0.##} s)" : "silent";
    }

    public class Animator : Behaviour
    {
        public readonly List<string> triggers = new();
        public void SetTrigger(string name) => triggers.Add(name);
        public override string ToString() => $"triggers [{string.Join(", ", triggers)}]";
    }

    public class Camera : Behaviour
    {
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.tag == "MainCamera");
        public override string ToString() => enabled ? "enabled" : "disabled";
    }

    public class Collider : Component { }
    public class BoxCollider : Collider { }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1;
        public bool blocksRaycasts = true, interactable = true;
        public override string ToString() => $"alpha {alpha:0.##}";
    }

    public static class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // Ignores the camera and the rectangle's rotation and scale and always returns true,
            // unlike Unity, which projects the point through the camera and returns false when it
            // misses the rectangle's plane.
            localPoint = screenPoint - (Vector2)rect.position;
            return true;
        }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class SpaceAttribute : Attribute { public SpaceAttribute(float height = 8) { } }
    public sealed class TextAreaAttribute : Attribute { public TextAreaAttribute(int minLines = 3, int maxLines = 3) { } }
    public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    public sealed class CreateAssetMenuAttribute : Attribute { public string fileName, menuName; public int order; }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute { public RequireComponent(Type type) { } }
    public sealed class DefaultExecutionOrder : Attribute
    {
        public int order { get; }
        public DefaultExecutionOrder(int order) => this.order = order;
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public int buildIndex { get; internal set; }
        public string name { get; internal set; }
    }

    /// <summary>The host registers the scenes; a load happens at the end of the frame.</summary>
    public static class SceneManager
    {
        public static void LoadScene(string sceneName) => EngineHost.pendingScene = sceneName;
        public static void LoadScene(int sceneBuildIndex) => EngineHost.pendingScene = sceneBuildIndex;
        public static Scene GetActiveScene() => EngineHost.activeScene;
    }
}
