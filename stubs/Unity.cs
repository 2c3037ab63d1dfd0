// Stand-in for the Unity engine that hosts the game (UnityEngine with its UI, Events and EventSystems,
// TextMesh Pro and Localization): plain game objects, components and UI state, with only the members
// that the plug-in and the host stand-in call. Nothing is rendered; a frame is a call the host makes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string objectName;
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value; }

        public static implicit operator bool(Object value) => value is not null && !value.destroyed;

        /// <summary>
        /// Destroys at once rather than at the end of the frame; a game object takes its components
        /// and children with it.
        /// </summary>
        public static void Destroy(Object value)
        {
            if (!value) return;
            if (value is GameObject gameObject) gameObject.Destroy();
            else if (value is Component component && component.gameObject.components.Remove(component)) component.Destroy();
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component).gameObject;
            GameObject copy = source.Clone(parent);
            return original is GameObject ? copy as T : copy.components[source.components.IndexOf(original as Component)] as T;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (Type type in components.Where(type => !typeof(Transform).IsAssignableFrom(type))) AddComponent(type);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// Runs the new component's Awake, and its OnEnable when the object is active.
        /// </summary>
        public Component AddComponent(Type type)
        {
            Component component = Attach((Component)Activator.CreateInstance(type, true));
            // Awake is sent here even when the object is inactive. Unity instead waits to call
            // Awake until the object first becomes active.
            component.Send("Awake");
            if (activeInHierarchy) component.Send("OnEnable");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public void SetActive(bool value)
        {
            bool wasActive = activeInHierarchy;
            // Deactivating an object sends no OnDisable here, unlike Unity.
            activeSelf = value;
            if (!wasActive && activeInHierarchy) Enable();
        }

        private Component Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        private void Enable()
        {
            foreach (Component component in components.ToList()) component.Send("OnEnable");
            foreach (Transform child in transform)
                if (child.gameObject.activeSelf) child.gameObject.Enable();
        }

        internal void Destroy()
        {
            foreach (Transform child in transform) child.gameObject.Destroy();
            foreach (Component component in components) component.Destroy();
            transform.SetParent(null);
            destroyed = true;
        }

        internal GameObject Clone(Transform parent)
        {
            // The copy keeps the original's name. Unity instead appends (Clone) to the name of an
            // instantiated object.
            GameObject copy = new(name) { activeSelf = activeSelf };
            copy.components.Clear();
            // Components are copied field by field with MemberwiseClone, so references to other
            // objects still point at the originals. No Awake or OnEnable is sent to the copy.
            // Unity, by contrast, remaps references within the copied hierarchy and runs Awake on
            // the new components.
            foreach (Component component in components) copy.Attach(component.Copy());
            copy.transform.SetParent(parent, false);
            foreach (Transform child in transform) child.gameObject.Clone(copy.transform);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>()
        {
            T found = GetComponent<T>();
            foreach (Transform child in transform)
                if (found == null && child.gameObject.activeSelf) found = child.GetComponentInChildren<T>();
            return found;
        }

        internal virtual Component Copy() => (Component)MemberwiseClone();

        internal void Destroy()
        {
            Send("OnDestroy");
            destroyed = true;
        }

        /// <summary>
        /// Calls one of the engine's messages (Awake, OnEnable, OnDestroy) where the component has it.
        /// </summary>
        internal void Send(string message) => GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public |
            BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);
    }

    public class Transform : Component, IEnumerable
    {
        private List<Transform> children = new();

        public Transform parent { get; private set; }
        public int childCount => children.Count;
        public Vector3 position { get; set; }

        public Transform GetChild(int index) => children[index];

        public Transform Find(string path)
        {
            Transform found = this;
            foreach (string part in path.Split('/'))
                if ((found = found?.children.Find(child => child.name == part)) == null) return null;
            return found;
        }

        public void SetParent(Transform value, bool worldPositionStays = true)
        {
            parent?.children.Remove(this);
            // worldPositionStays is ignored and position is a plain stored value that parenting
            // never changes. In Unity, position is in world space and is derived through the
            // parent chain.
            parent = value;
            parent?.children.Add(this);
        }

        public int GetSiblingIndex() => parent.children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            parent.children.Remove(this);
            parent.children.Insert(index, this);
        }

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        internal override Component Copy()
        {
            Transform copy = (Transform)base.Copy();
            copy.children = new();
            copy.parent = null;
            return copy;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 sizeDelta, pivot, anchorMin, anchorMax, anchoredPosition;
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color yellow => new(1f, 0.92156863f, 0.015686275f);
        public static Color red => new(1f, 0f, 0f);
        public static Color white => new(1f, 1f, 1f);
    }

    public static class Application
    {
        /// <summary>
        /// This is a fixed string, whereas Unity returns the version set in the player settings.
        /// </summary>
        public static string version => "stand-in";
    }

    public static class Resources
    {
        /// <summary>
        /// What the host ships under Resources/, by path; the host stand-in fills it.
        /// </summary>
        internal static readonly Dictionary<string, Object> Assets = new();

        public static T Load<T>(string path) where T : Object => Assets.TryGetValue(path, out Object asset) ? asset as T : null;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() => listeners.ToList().ForEach(call => call());
    }
}

namespace UnityEngine.EventSystems
{
    public sealed class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }
        private void Awake() => current = this;
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class Image : MonoBehaviour { }

    public sealed class LayoutElement : MonoBehaviour
    {
        public float preferredWidth, preferredHeight;
    }

    public struct Navigation
    {
        public enum Mode { None = 0, Automatic = 3, Explicit = 4 }
        public Mode mode;
        public Selectable selectOnUp, selectOnDown, selectOnLeft, selectOnRight;
    }

    public class Selectable : MonoBehaviour
    {
        public Navigation navigation;
        public bool interactable = true;
        public bool IsInteractable() => interactable && enabled;
    }

    public class Button : Selectable
    {
        public sealed class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new();
    }
}

namespace TMPro
{
    using UnityEngine;

    public enum TextAlignmentOptions { Left = 513, Center = 514 }

    public sealed class TMP_FontAsset : Object { }

    public sealed class TextMeshProUGUI : MonoBehaviour
    {
        public string text = string.Empty;
        public Color color = Color.white;
        public TMP_FontAsset font;
        public TextAlignmentOptions alignment = TextAlignmentOptions.Left;
        public bool enableAutoSizing, raycastTarget = true;
        public float fontSizeMin, fontSizeMax;
    }
}

namespace UnityEngine.Localization
{
    /// <summary>
    /// One entry of the game's string table, here in its single language.
    /// </summary>
    public sealed class LocalizedString
    {
        private readonly string format;
        /// <summary>
        /// The string is used directly as the format. Unity's LocalizedString instead refers to a
        /// table entry and looks up its text for the active locale.
        /// </summary>
        public LocalizedString(string format) => this.format = format;
        public string GetLocalizedString(params object[] arguments) => string.Format(format, arguments);
    }
}

namespace UnityEngine.Localization.Components
{
    public sealed class LocalizeStringEvent : MonoBehaviour { }
}
