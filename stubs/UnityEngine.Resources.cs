// Stand-in for the Unity engine's Resources folder: Resources.Load reads a prefab written as JSON
// under the output folder's Resources/ and builds the GameObject asset it describes.
// A prefab node: name, tag, layer, position, components (type name -> field values),
// children; a child may be {"prefab": "path", ...overrides}. Field values: numbers, strings,
// enum names, [x,y(,z)] vectors, [r,g,b,a] colours (or materials), "#path" for an object or
// component inside the same prefab ("#" is its root), arrays for lists and objects for
// dictionaries.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly Dictionary<string, GameObject> cache = new();
        static readonly Dictionary<string, Type> types = new();

        public static Object Load(string path)
        {
            path = path.Replace('\\', '/');
            if (cache.TryGetValue(path, out var go)) return go;
            var file = Path.Combine(AppContext.BaseDirectory, "Resources", path + ".json");
            if (!File.Exists(file)) return null;
            var was = Host.buildingAsset;
            Host.buildingAsset = true;
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(file));
                var pending = new List<(GameObject root, Component c, JsonElement values)>();
                go = Build(doc.RootElement, null, null, pending);
                foreach (var (root, c, values) in pending)
                    foreach (var p in values.EnumerateObject()) Set(c, p.Name, Parse(p.Value, MemberType(c, p.Name), root));
            }
            finally { Host.buildingAsset = was; }
            return cache[path] = go;
        }

        static GameObject Build(JsonElement node, Transform parent, GameObject root, List<(GameObject, Component, JsonElement)> pending)
        {
            GameObject go;
            if (node.TryGetProperty("prefab", out var prefab))
                go = GameObject.CloneTree((GameObject)Load(prefab.GetString()), new Dictionary<Object, Object>(), parent);
            else
            {
                go = new GameObject();
                go.transform.SetParent(parent, false);
            }
            root ??= go;
            foreach (var p in node.EnumerateObject())
                switch (p.Name)
                {
                    case "name": go.name = p.Value.GetString(); break;
                    case "tag": go.tag = p.Value.GetString(); break;
                    case "layer": go.layer = LayerMask.NameToLayer(p.Value.GetString()); break;
                    case "position": go.transform.localPosition = (Vector3)Parse(p.Value, typeof(Vector3), root); break;
                    case "components":
                        foreach (var c in p.Value.EnumerateObject())
                        {
                            var type = FindType(c.Name);
                            // An existing component of the type, such as the Transform, gets the
                            // values instead of a second one being added, so a node cannot hold
                            // two components of one type as a Unity prefab can.
                            pending.Add((root, go.GetComponent(type) ?? go.AddComponent(type), c.Value));
                        }
                        break;
                    case "children":
                        foreach (var child in p.Value.EnumerateArray()) Build(child, go.transform, root, pending);
                        break;
                }
            return go;
        }

        static Type FindType(string name)
        {
            if (!types.TryGetValue(name, out var t))
                types[name] = t = AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => { try { return a.GetTypes(); } catch { return Type.EmptyTypes; } })
                    .First(x => typeof(Component).IsAssignableFrom(x) && (x.FullName == name || x.Name == name));
            return t;
        }

        static MemberInfo Member(Component c, string name)
        {
            for (var t = c.GetType(); t != null; t = t.BaseType)
            {
                // Private fields and properties are set too, without SerializeField, and a name
                // that matches nothing throws; Unity's serializer fills only serialized fields and
                // ignores stale data.
                var m = (MemberInfo)t.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        ?? t.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (m != null) return m;
            }
            throw new MissingMemberException(c.GetType().Name, name);
        }

        static Type MemberType(Component c, string name) => Member(c, name) is FieldInfo f ? f.FieldType : ((PropertyInfo)Member(c, name)).PropertyType;

        static void Set(Component c, string name, object value)
        {
            if (Member(c, name) is FieldInfo f) f.SetValue(c, value);
            else ((PropertyInfo)Member(c, name)).SetValue(c, value);
        }

        static object Parse(JsonElement e, Type t, GameObject root)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.String:
                    var s = e.GetString();
                    if (t.IsEnum) return Enum.Parse(t, s);
                    if (t == typeof(string)) return s;
                    var go = s == "#" ? root : root.transform.Find(s.Substring(1)).gameObject;
                    return t == typeof(GameObject) ? go : go.GetComponent(t);
                case JsonValueKind.Number: return Convert.ChangeType(e.GetDouble(), t);
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                case JsonValueKind.Array:
                    var n = e.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.Number ? x.GetSingle() : 0).ToArray();
                    if (t == typeof(Vector3) || t == typeof(Vector2)) { Vector3 v = new(n[0], n[1], n.Length > 2 ? n[2] : 0); return t == typeof(Vector2) ? (Vector2)v : v; }
                    if (t == typeof(Color)) return new Color(n[0], n[1], n[2], n.Length > 3 ? n[3] : 1);
                    if (t == typeof(Material)) return new Material { color = new Color(n[0], n[1], n[2], n.Length > 3 ? n[3] : 1) };
                    var list = (IList)Activator.CreateInstance(t);
                    foreach (var x in e.EnumerateArray()) list.Add(Parse(x, t.GetGenericArguments()[0], root));
                    return list;
                case JsonValueKind.Object:
                    var args = t;
                    while (!args.IsGenericType) args = args.BaseType;
                    var (kt, vt) = (args.GetGenericArguments()[0], args.GetGenericArguments()[1]);
                    var dict = (IDictionary)Activator.CreateInstance(t);
                    foreach (var p in e.EnumerateObject())
                        dict[kt.IsEnum ? Enum.Parse(kt, p.Name) : Convert.ChangeType(p.Name, kt)] = Parse(p.Value, vt, root);
                    return dict;
                default: return null;
            }
        }
    }
}
