// Stand-in for Unity's serialization: which fields are serialized, Instantiate's copy of a tree,
// JsonUtility, and Resources.Load from JSON files in the output's Resources folder.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    internal static class Serial
    {
        private static readonly Dictionary<Type, FieldInfo[]> cache = new();

        /// <summary>Unity's rule: public fields and [SerializeField] ones, base classes' included.</summary>
        internal static FieldInfo[] Fields(Type type)
        {
            if (cache.TryGetValue(type, out var fields)) return fields;
            var list = new List<FieldInfo>();
            for (var t = type; t is not null && t != typeof(object); t = t.BaseType)
                list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(f => !f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField)))
                                && !typeof(Delegate).IsAssignableFrom(f.FieldType)));
            return cache[type] = list.ToArray();
        }

        internal static GameObject CloneTree(GameObject source, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            var copy = Copy(source, map);
            copy.transform.SetParent(parent);
            foreach (var (from, to) in map)
                if (from is Component)
                    foreach (var f in Fields(from.GetType()))
                        if (Clone(f.GetValue(from), map) is var v && v != Skip) f.SetValue(to, v);
            return copy;
        }

        private static GameObject Copy(GameObject source, Dictionary<Object, Object> map)
        {
            var building = EngineHost.building;
            EngineHost.building = true;
            var copy = new GameObject(source.name) { layer = source.layer, tag = source.tag, active = source.active };
            map[source] = copy;
            foreach (var c in source.components)
                map[c] = c.GetType() == typeof(Transform) ? copy.transform : copy.AddComponent(c.GetType());
            EngineHost.building = building;
            foreach (var child in source.transform.children) Copy(child.gameObject, map).transform.SetParent(copy.transform);
            return copy;
        }

        private static readonly object Skip = new();

        private static object Clone(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var mapped) ? mapped : o;
                case string or ValueType: return value;
                case Array a:
                    var array = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (var i = 0; i < a.Length; i++) array.SetValue(Clone(a.GetValue(i), map), i);
                    return array;
                case IList l when value.GetType().IsGenericType:
                    var list = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in l) list.Add(Clone(item, map));
                    return list;
            }
            if (!value.GetType().IsSerializable) return Skip;
            var copy = Activator.CreateInstance(value.GetType(), true);
            foreach (var f in Fields(value.GetType()))
                if (Clone(f.GetValue(value), map) is var v && v != Skip) f.SetValue(copy, v);
            return copy;
        }

        /// <summary>Reads and writes serialized fields only; references to Unity objects are left out.</summary>
        internal sealed class Resolver : DefaultContractResolver
        {
            internal static readonly JsonSerializerSettings Settings = new() { ContractResolver = new Resolver() };

            protected override List<MemberInfo> GetSerializableMembers(Type objectType) =>
                objectType.IsPrimitive || objectType == typeof(string) ? base.GetSerializableMembers(objectType) : Fields(objectType).Cast<MemberInfo>().ToList();

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var p = base.CreateProperty(member, memberSerialization);
                p.Readable = p.Writable = true;
                p.Ignored = typeof(Object).IsAssignableFrom(p.PropertyType) || p.PropertyType.GetElementType() is { } e && typeof(Object).IsAssignableFrom(e);
                return p;
            }

            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                var contract = base.CreateObjectContract(objectType);
                var ctor = objectType.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
                contract.DefaultCreator = ctor is null ? () => System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(objectType) : () => ctor.Invoke(null);
                return contract;
            }
        }
    }

    public static class JsonUtility
    {
        public static string ToJson(object obj) => JsonConvert.SerializeObject(obj, Serial.Resolver.Settings);
        /// <summary>
        /// This stub fills any type, MonoBehaviour and ScriptableObject subclasses included, unlike
        /// Unity, whose FromJson throws an ArgumentException for types derived from
        /// UnityEngine.Object and leaves them to FromJsonOverwrite.
        /// </summary>
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json, Serial.Resolver.Settings);
    }

    /// <summary>
    /// Reads Resources/&lt;path&gt;.json beside the program: a ScriptableObject is its serialized fields; a
    /// prefab is {"name", "components": [{"type", "fields"}], "children": [...]}, where a string naming
    /// an object path in the prefab ("" is the root) refers to that object's component of the field's type.
    /// </summary>
    public static class Resources
    {
        internal static readonly Dictionary<string, Object> cache = new();

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
        /// <summary>
        /// Without a type, a file that is not a prefab is built as a GameObject in this stub,
        /// unlike Unity, whose non-generic Load returns the asset at the path whatever its type.
        /// </summary>
        public static Object Load(string path) => Load(path, typeof(GameObject));

        private static Object Load(string path, Type type)
        {
            if (cache.TryGetValue(path, out var loaded)) return loaded;
            var file = Path.Combine(AppContext.BaseDirectory, "Resources", path + ".json");
            if (!File.Exists(file)) return null;
            var json = JObject.Parse(File.ReadAllText(file));
            Object result;
            if (json.ContainsKey("components")) result = EngineHost.Asset(() => Prefab(json));
            else
            {
                result = (Object)Activator.CreateInstance(type, true);
                JsonConvert.PopulateObject(json.ToString(), result, Serial.Resolver.Settings);
                result.name = Path.GetFileName(path);
            }
            return cache[path] = result;
        }

        private static GameObject Prefab(JObject json)
        {
            var root = Build(json);
            void Resolve(GameObject go, JObject node)
            {
                var comps = (JArray)node["components"] ?? new JArray();
                for (var i = 0; i < comps.Count; i++)
                {
                    var c = go.GetComponent(FindType((string)comps[i]["type"]));
                    foreach (var (key, token) in (JObject)comps[i]["fields"] ?? new JObject())
                    {
                        var f = Serial.Fields(c.GetType()).First(x => x.Name == key);
                        if (typeof(Object).IsAssignableFrom(f.FieldType) && token.Type == JTokenType.String)
                        {
                            var target = ((string)token == "" ? root.transform : root.transform.Find((string)token)).gameObject;
                            f.SetValue(c, f.FieldType == typeof(GameObject) ? target : target.GetComponent(f.FieldType));
                        }
                        else f.SetValue(c, token.ToObject(f.FieldType, JsonSerializer.Create(Serial.Resolver.Settings)));
                    }
                }
                var children = (JArray)node["children"] ?? new JArray();
                for (var i = 0; i < children.Count; i++) Resolve(go.transform.GetChild(i).gameObject, (JObject)children[i]);
            }
            Resolve(root, json);
            return root;
        }

        private static GameObject Build(JObject node)
        {
            var go = new GameObject((string)node["name"] ?? "GameObject");
            foreach (var c in (JArray)node["components"] ?? new JArray()) go.AddComponent(FindType((string)c["type"]));
            foreach (JObject child in (JArray)node["children"] ?? new JArray()) Build(child).transform.SetParent(go.transform);
            return go;
        }

        private static Type FindType(string name) =>
            AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name)).FirstOrDefault(t => t is not null)
            ?? throw new TypeLoadException($"No type {name}");
    }
}
