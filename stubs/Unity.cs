// 替身：Unity 引擎（UnityEngine、UI、EventSystems、Events）。真实引擎不在此处，这里只有插件与示例用到的成员。
// StubLoop.RunFrame（跑一帧）、StubLoop.Reset（换新场景）与 Input.Press（下一帧按下一个键）是替身独有的入口，代替引擎的主循环与键盘。
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        // 场景中处于激活状态的 T 组件
        public static T[] FindObjectsOfType<T>() =>
            StubLoop.Behaviours.Where(b => b.gameObject.activeInHierarchy).OfType<T>().ToArray();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool _active = true;

        public GameObject(string name, params Type[] componentTypes)
        {
            this.name = name;
            StubLoop.Objects.Add(this);
            // 每个物体都有 Transform；列出 RectTransform 时由它代替
            Type transformType = componentTypes.FirstOrDefault(typeof(Transform).IsAssignableFrom) ?? typeof(Transform);
            transform = (Transform)AddComponent(transformType);
            foreach (Type type in componentTypes)
                if (type != transformType) AddComponent(type);
        }

        public Transform transform { get; }
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes here. Unity also calls OnEnable or OnDisable and runs a pending
        /// Awake on first activation.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            // Awake runs at once here, even on an inactive object; Unity waits until the object is
            // first active.
            if (component is MonoBehaviour behaviour)
            {
                StubLoop.Behaviours.Add(behaviour);
                StubLoop.Call(behaviour, "Awake");
            }
            return component;
        }

        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();

        // 先找自身，再深度优先找子物体
        public T GetComponentInChildren<T>() where T : class
        {
            // Inactive objects are searched here too. Unity's GetComponentInChildren without
            // includeInactive skips them.
            T found = GetComponent<T>();
            foreach (Transform child in transform.children)
                found ??= child.gameObject.GetComponentInChildren<T>();
            return found;
        }

        public static GameObject Find(string name) => StubLoop.Objects.FirstOrDefault(o => o.name == name && o.activeInHierarchy);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() where T : class => gameObject.GetComponentInChildren<T>();
    }

    public class MonoBehaviour : Component
    {
        internal bool started;
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        /// <summary>
        /// worldPositionStays is ignored; this stub keeps no positions.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition, sizeDelta, pivot, anchorMin, anchorMax, offsetMin, offsetMax;
    }

    public record struct Vector2(float x, float y)
    {
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
    }

    public record struct Color(float r, float g, float b, float a)
    {
        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public static class Mathf
    {
        /// <summary>
        /// Math.Clamp throws when min exceeds max; Unity's Mathf.Clamp returns a value instead.
        /// </summary>
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
        public static float Max(float a, float b) => Math.Max(a, b);
    }

    public enum KeyCode { None, Escape, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => Pressed.Contains(key);
        // 替身独有：该键在下一帧里算作刚按下
        public static void Press(KeyCode key) => Pressed.Add(key);
        internal static void Release() => Pressed.Clear();
    }

    public enum RenderMode { ScreenSpaceOverlay }

    public class Canvas : Component
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    // 替身独有：代替引擎的主循环
    public static class StubLoop
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();

        // 新场景：此前的物体都不再存在
        public static void Reset()
        {
            Objects.Clear();
            Behaviours.Clear();
            Input.Release();
        }

        // 一帧：激活的脚本先 Start（仅首次）再 Update，然后松开按键
        public static void RunFrame()
        {
            foreach (MonoBehaviour behaviour in Behaviours.ToArray())
            {
                if (!behaviour.gameObject.activeInHierarchy) continue;
                if (!behaviour.started)
                {
                    behaviour.started = true;
                    Call(behaviour, "Start");
                }
                Call(behaviour, "Update");
            }
            Input.Release();
        }

        // 像引擎一样按名字找消息方法（含私有、基类里声明的）
        internal static void Call(object target, string message)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);
                return;
            }
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> _calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => _calls.Add(call);
        public void Invoke() { foreach (UnityAction call in _calls.ToArray()) call(); }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> _calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => _calls.Add(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> call in _calls.ToArray()) call(arg0); }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
    }

    public class Image : Graphic { }

    public class Button : MonoBehaviour
    {
        public UnityEvent onClick { get; } = new UnityEvent();
    }

    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ScaleWithScreenSize }
        public enum ScreenMatchMode { MatchWidthOrHeight }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution;
        public ScreenMatchMode screenMatchMode;
        public float matchWidthOrHeight;
    }

    public class GraphicRaycaster : MonoBehaviour { }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        // 场景里没有 EventSystem 时为 null
        public static EventSystem current;
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
    }
}
