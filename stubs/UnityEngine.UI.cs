// Stand-in for Unity UI (UnityEngine.UI, com.unity.ugui): Canvas, Image, Button and Toggle, with
// UnityEvent listeners that the scenes wire and the host's clicks invoke.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Canvas : Behaviour { }
}

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        readonly List<Action> listeners = new();
        public void AddListener(Action a) => listeners.Add(a);
        public void RemoveAllListeners() => listeners.Clear();
        public void Invoke() { foreach (var a in listeners.ToArray()) a(); }
    }

    public class UnityEvent<T>
    {
        readonly List<Action<T>> listeners = new();
        public void AddListener(Action<T> a) => listeners.Add(a);
        public void Invoke(T value) { foreach (var a in listeners.ToArray()) a(value); }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic { }

    public class Button : Behaviour
    {
        public readonly Events.UnityEvent onClick = new();
    }

    public class Toggle : Behaviour
    {
        /// <summary>
        /// A plain field: setting it fires nothing, unlike Unity's Toggle, which raises
        /// onValueChanged when isOn changes.
        /// </summary>
        public bool isOn;
    }
}
