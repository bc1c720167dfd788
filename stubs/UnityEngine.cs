/*
 * Stand-in for the Unity engine (namespace UnityEngine), which cannot run here. It holds only the
 * members that FanControl, the game stand-in, the example and the tests call. Objects, components,
 * input, cursor and IMGUI are plain C#; Frames (FrameDriver.cs) runs them one frame at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public string name;

        /// <summary>
        /// As in Unity, a destroyed object tests false, like null.
        /// </summary>
        public static implicit operator bool(Object obj) => obj is not null && !obj.destroyed;

        /// <summary>
        /// A GameObject takes its components and children with it. A behaviour gets OnDisable and
        /// then OnDestroy. Destruction is immediate here.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject gameObject)
            {
                foreach (Transform child in gameObject.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (Component component in gameObject.components.ToArray()) Destroy(component);
            }
            else if (obj is MonoBehaviour behaviour)
            {
                if (behaviour.enabled) Frames.Send(behaviour, "OnDisable");
                Frames.Send(behaviour, "OnDestroy");
            }
            obj.destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
        }

        public Transform transform => (Transform)components[0];

        /// <summary>
        /// A behaviour is awoken as soon as it is added.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this, name = name };
            components.Add(component);
            if (component is MonoBehaviour behaviour) Frames.Add(behaviour);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>()
        {
            foreach (Component component in gameObject.components)
                if (component is T found && component) return found;
            return default;
        }

        /// <summary>
        /// The object itself first, then up its parents.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform at = transform; at; at = at.parent)
            {
                T found = at.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        /// <summary>
        /// Calls the method of that name, private ones included, on every behaviour of this object.
        /// </summary>
        public void SendMessage(string methodName, object value)
        {
            foreach (Component component in gameObject.components.ToArray())
                if (component is MonoBehaviour behaviour) Frames.Send(behaviour, methodName, value);
        }
    }

    public sealed class Transform : Component
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new();
        public Vector3 position;
        public Vector3 forward = Vector3.forward;

        public Transform parent
        {
            get => parentTransform;
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && this;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        internal readonly List<IEnumerator> coroutines = new();

        /// <summary>
        /// The routine runs to its first yield now, then resumes once a frame after Update.
        /// </summary>
        public void StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext()) coroutines.Add(routine);
        }
    }

    public class Collider : Component
    {
    }

    public sealed class Collision
    {
        public Collision(Collider collider)
        {
            this.collider = collider;
        }

        public Collider collider { get; }
    }

    public enum KeyCode
    {
        None, Escape, LeftAlt, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> down = new();
        internal static readonly HashSet<KeyCode> held = new();

        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKey(KeyCode key) => down.Contains(key) || held.Contains(key);
    }

    public enum CursorLockMode
    {
        None, Locked
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Application
    {
        public static bool isFocused { get; set; } = true;
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Time
    {
        public static float time { get; internal set; }
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Max(float a, float b) => a > b ? a : b;
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this * (1f / magnitude) : zero;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        /// <summary>
        /// The vector less its part along the plane's normal.
        /// </summary>
        public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal)
        {
            float along = vector.x * planeNormal.x + vector.y * planeNormal.y + vector.z * planeNormal.z;
            return vector - planeNormal * (along / planeNormal.sqrMagnitude);
        }

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.00}, {1:0.00}, {2:0.00})", x, y, z);
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public bool Contains(Vector2 point) => point.x >= x && point.x < x + width && point.y >= y && point.y < y + height;
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color Lerp(Color from, Color to, float t)
        {
            t = Mathf.Clamp(t, 0f, 1f);
            return new Color(from.r + (to.r - from.r) * t, from.g + (to.g - from.g) * t, from.b + (to.b - from.b) * t, from.a + (to.a - from.a) * t);
        }
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public sealed class Texture2D
    {
        public static Texture2D whiteTexture { get; } = new Texture2D();
    }

    public enum TextAnchor
    {
        MiddleLeft, MiddleRight
    }

    public enum FontStyle
    {
        Normal, Bold
    }

    public sealed class GUIStyleState
    {
        public Color textColor;
    }

    public sealed class GUIStyle
    {
        public static GUIStyle none { get; } = new GUIStyle();
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            normal.textColor = other.normal.textColor;
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    public enum EventType
    {
        MouseDown, MouseDrag, KeyDown, Repaint, Used
    }

    public sealed class Event
    {
        public static Event current { get; internal set; } = new Event { type = EventType.Repaint };
        public EventType type;
        public KeyCode keyCode;
        public Vector2 mousePosition;
        public Vector2 delta;

        /// <summary>
        /// A used event reaches no later control.
        /// </summary>
        public void Use()
        {
            type = EventType.Used;
        }
    }

    /// <summary>
    /// Not Unity API: one control as the last Repaint drew it, in screen pixels.
    /// </summary>
    public sealed record DrawnControl(string Kind, string Text, string Value, bool Enabled, Rect Rect);

    /// <summary>
    /// Immediate-mode controls. Input comes from Event.current; during Repaint each control is recorded
    /// in Frames.Drawn. Inside a window function, rects are relative to the window.
    /// </summary>
    public static class GUI
    {
        public delegate void WindowFunction(int id);

        private static Vector2 origin;
        private static Rect windowRect;
        public static Color color = new Color(1f, 1f, 1f, 1f);
        public static bool enabled = true;
        public static GUISkin skin { get; } = new GUISkin();

        public static bool Button(Rect position, string text)
        {
            Record("Button", text, null, position);
            return Hit(position, EventType.MouseDown);
        }

        public static bool Toggle(Rect position, bool value, string text)
        {
            Record("Toggle", text, value ? "on" : "off", position);
            return Hit(position, EventType.MouseDown) ? !value : value;
        }

        /// <summary>
        /// A click sets the value from its x position across the slider's width.
        /// </summary>
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            Rect onScreen = ToScreen(position);
            float mouseX = Event.current.mousePosition.x;
            if (Hit(position, EventType.MouseDown))
                value = Mathf.Clamp(leftValue + (mouseX - onScreen.x) / onScreen.width * (rightValue - leftValue), leftValue, rightValue);
            Record("Slider", null, value.ToString("0.##", CultureInfo.InvariantCulture), position);
            return value;
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            Record("Label", text, null, position);
        }

        public static void DrawTexture(Rect position, Texture2D image)
        {
        }

        /// <summary>
        /// Runs the window function with its controls placed relative to clientRect, and returns the
        /// rect as DragWindow left it.
        /// </summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            Record("Window", text, null, clientRect);
            windowRect = clientRect;
            origin = new Vector2(clientRect.x, clientRect.y);
            func(id);
            origin = new Vector2(0f, 0f);
            return windowRect;
        }

        /// <summary>
        /// A drag that starts inside position moves the window by the drag.
        /// </summary>
        public static void DragWindow(Rect position)
        {
            Vector2 delta = Event.current.delta;
            if (!Hit(position, EventType.MouseDrag)) return;
            windowRect.x += delta.x;
            windowRect.y += delta.y;
        }

        private static Rect ToScreen(Rect position) => new Rect(position.x + origin.x, position.y + origin.y, position.width, position.height);

        private static bool Hit(Rect position, EventType type)
        {
            Event current = Event.current;
            if (!enabled || current.type != type || !ToScreen(position).Contains(current.mousePosition)) return false;
            current.Use();
            return true;
        }

        private static void Record(string kind, string text, string value, Rect position)
        {
            if (Event.current.type == EventType.Repaint) Frames.Drawn.Add(new DrawnControl(kind, text, value, enabled, ToScreen(position)));
        }
    }
}
