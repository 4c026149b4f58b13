// Stand-in for the Unity engine: objects, components and a hierarchy of transforms, a fixed 1920x1080
// screen, a perspective camera and the UI Graphic base class. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        bool destroyed;

        public static implicit operator bool(Object o) => o != null && !o.destroyed;

        // Destroys a component, or a game object with its components and children; components get OnDestroy.
        public static void Destroy(Object o)
        {
            // Destruction is immediate here and skips OnDisable, whereas Unity runs OnDisable and
            // OnDestroy and removes the object at the end of the frame.
            if (!o) return;
            o.destroyed = true;
            if (o is Component c)
            {
                c.gameObject.components.Remove(c);
                c.Call("OnDestroy");
            }
            else if (o is GameObject g)
            {
                foreach (var part in g.components.ToArray()) Destroy(part);
                foreach (var child in g.transform.children.ToArray()) Destroy(child.gameObject);
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        public readonly Transform transform;
        public bool activeSelf = true;

        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            transform = (Transform)AddComponent(types.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (var type in types.Where(t => t != typeof(RectTransform))) AddComponent(type);
        }

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            components.Add(component);
            // Only Awake runs here; Unity also calls OnEnable and, before the first update, Start.
            component.Call("Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// Only the flag changes here; Unity also calls OnEnable or OnDisable on the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public void SendMessage(string methodName)
        {
            foreach (var component in components.ToArray()) component.Call(methodName);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        // Like Unity's default, inactive objects and what is under them are left out.
        public T[] GetComponentsInChildren<T>() => InChildren<T>(gameObject).ToArray();

        static IEnumerable<T> InChildren<T>(GameObject g) => !g.activeInHierarchy ? Enumerable.Empty<T>()
            : g.components.OfType<T>().Concat(g.transform.children.SelectMany(t => InChildren<T>(t.gameObject)));

        internal void Call(string method) =>
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
    }

    public class Transform : Component
    {
        public Vector3 position;
        internal Transform parent;
        internal readonly List<Transform> children = new();

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            // worldPositionStays is ignored and no local offset is kept, so here a child's
            // position never follows its parent's, unlike in Unity.
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, sizeDelta, anchoredPosition;
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    public enum RenderMode { ScreenSpaceOverlay }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public bool overrideSorting;
        public int sortingOrder;
    }

    // An unrotated camera at its transform's position, looking along +z, with a 60 degree vertical field of view.
    public sealed class Camera : Behaviour
    {
        public Rect pixelRect => new(0, 0, Screen.width, Screen.height);

        public Vector3 WorldToScreenPoint(Vector3 point)
        {
            var d = point - transform.position;
            float scale = Screen.height * .5f / (float)Math.Tan(Math.PI / 6) / d.z;
            return new(Screen.width * .5f + d.x * scale, Screen.height * .5f + d.y * scale, d.z);
        }
    }

    public static class Screen
    {
        public const int width = 1920, height = 1080;
    }

    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        public static float unscaledTime => (float)clock.Elapsed.TotalSeconds;
    }

    public record struct Vector2(float x, float y);

    public record struct Vector3(float x, float y, float z)
    {
        public static readonly Vector3 up = new(0, 1, 0);
        public float sqrMagnitude => x * x + y * y + z * z;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    }

    public record struct Rect(float x, float y, float width, float height)
    {
        public bool Contains(Vector2 p) => p.x >= x && p.x < x + width && p.y >= y && p.y < y + height;
    }

    public record struct Color(float r, float g, float b, float a);

    public record struct Color32(byte r, byte g, byte b, byte a);
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color;
        public bool raycastTarget;
        public RectTransform rectTransform => (RectTransform)transform;
    }
}
