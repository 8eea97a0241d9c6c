// Stand-in for Sirenix Odin Inspector: SerializedMonoBehaviour (here a plain MonoBehaviour, as the
// JSON prefabs serialise dictionaries themselves), dropdown items and the utility extensions the
// scripts call.
using System.Collections.Generic;

namespace Sirenix.OdinInspector
{
    public class SerializedMonoBehaviour : UnityEngine.MonoBehaviour { }

    public class ValueDropdownItem<T>
    {
        public string Text;
        public T Value;
    }

    public class ValueDropdownList<T> : List<ValueDropdownItem<T>>
    {
        public void Add(string text, T value) => Add(new ValueDropdownItem<T> { Text = text, Value = value });
    }
}

namespace Sirenix.Serialization
{
    public class OdinSerializeAttribute : System.Attribute { }
}

namespace Sirenix.Utilities
{
    public static class Extensions
    {
        public static bool IsNullOrWhitespace(this string s) => string.IsNullOrWhiteSpace(s);
        public static void AddRange<T>(this HashSet<T> set, IEnumerable<T> items) { foreach (var i in items) set.Add(i); }
    }
}
