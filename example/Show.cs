// The host's `show`: the objects of the scene with what their components show.
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

public static class Show
{
    /// <summary>The whole scene, or one object's tree with its own scripts' fields.</summary>
    public static string Describe(GameObject target)
    {
        var text = new StringBuilder();
        // With no target, the output starts with the active scene name and the mouse position, and
        // every root is printed without fields. With a target, only its subtree is printed, with
        // fields.
        if (target is null)
        {
            text.AppendLine($"scene {UnityEngine.SceneManagement.SceneManager.GetActiveScene().name}, pointer at {UnityEngine.InputSystem.Mouse.current.position.ReadValue()}");
            foreach (var root in EngineHost.Roots()) Tree(root, 0, text, false);
        }
        else Tree(target, 0, text, true);
        return text.ToString();
    }

    private static void Tree(GameObject go, int depth, StringBuilder text, bool fields)
    {
        // Transform is left out. A component whose type does not override UnityEngine.Object's
        // ToString shows only its type name; any other component shows "Type: text".
        var parts = go.GetComponents<Component>().Where(c => c.GetType() != typeof(Transform)).Select(c =>
            c.GetType().GetMethod("ToString", System.Type.EmptyTypes).DeclaringType == typeof(Object) ? c.GetType().Name : $"{c.GetType().Name}: {c}");
        // Each depth level indents two spaces, and an object turned off itself is marked inactive.
        text.AppendLine($"{new string(' ', depth * 2)}{go.name}{(go.activeSelf ? "" : " (inactive)")} [{string.Join(", ", parts)}]");
        if (fields)
            foreach (var c in go.GetComponents<MonoBehaviour>())
                foreach (var f in Fields(c.GetType()))
                    text.AppendLine($"{new string(' ', depth * 2 + 4)}{c.GetType().Name}.{f.Name.Replace("k__BackingField", "").Trim('<', '>')} = {Value(f.GetValue(c))}");
        foreach (Transform child in go.transform) Tree(child.gameObject, depth + 1, text, fields);
    }

    /// <summary>
    /// Only types from Painting's assembly are listed. The recursion stops at the first base type
    /// outside it, such as MonoBehaviour, and lists base fields before the type's own. A field
    /// shows when it is public or carries SerializeField.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<FieldInfo> Fields(System.Type type) =>
        type.Assembly != typeof(Painting).Assembly ? Enumerable.Empty<FieldInfo>() : Fields(type.BaseType).Concat(
            type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                .Where(f => f.IsPublic || f.IsDefined(typeof(SerializeField))));

    /// <summary>
    /// The cases are tried in order. Unity objects print by name, or "destroyed" once Unity-null.
    /// Strings are quoted. Lists made only of Unity objects print as their names. Other
    /// serializable, non-primitive, non-enum values and other lists go through JsonUtility.
    /// Everything else uses ToString.
    /// </summary>
    private static string Value(object v) => v switch
    {
        null => "null",
        Object o => o ? o.name : "destroyed",
        string s => $"\"{s}\"",
        IList l when l.Cast<object>().All(i => i is Object) => $"[{string.Join(", ", l.Cast<object>().Select(Value))}]",
        _ when v.GetType().Attributes.HasFlag(TypeAttributes.Serializable) && !v.GetType().IsPrimitive && !v.GetType().IsEnum || v is IList => JsonUtility.ToJson(v),
        _ => v.ToString(),
    };
}
