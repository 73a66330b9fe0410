/*
 * Stand-in for the Unity engine (UnityEngine, UnityEngine.Localization and TMPro): objects with
 * Unity's boolean test, game objects with components and transforms, the MonoBehaviour messages and
 * a coroutine scheduler that RunFrame advances by one frame. Only what the plug-in, the other
 * stand-ins and the example call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        bool destroyed;
        public string name;

        public static implicit operator bool(Object o) => o is not null && !o.destroyed;

        /// <summary>Clones the object's components and remaps the references they hold among each other.</summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation, Transform parent)
        {
            // Only the root's own components are cloned, each as a shallow copy of every instance
            // field, private ones included; child objects are not carried over. Unity also clones
            // the children and copies only serialized fields.
            var copy = new GameObject(original.name, original.transform is RectTransform ? [typeof(RectTransform)] : []);
            var map = new Dictionary<Object, Object> { [original] = copy, [original.transform] = copy.transform };
            foreach (var component in original.components.Skip(1))
                copy.components.Add((Component)(map[component] = component.Copy(copy)));
            foreach (var component in copy.components.Skip(1))
                foreach (var field in Fields(component.GetType()))
                    if (field.GetValue(component) is Object value && map.TryGetValue(value, out var mapped))
                        field.SetValue(component, mapped);
            copy.transform.position = position;
            copy.transform.parent = parent;
            foreach (var component in copy.components.Skip(1).ToList()) MonoBehaviour.Created(component);
            return copy;
        }

        static IEnumerable<FieldInfo> Fields(Type type) => type == typeof(Object) ? []
            : type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                .Concat(Fields(type.BaseType));

        /// <summary>
        /// Destruction takes effect at once here: OnDisable and OnDestroy run immediately and the
        /// object tests false straight away. Unity defers Destroy to the end of the current frame.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (!o) return;
            if (o is GameObject gameObject)
            {
                foreach (var child in gameObject.transform.children.ToList()) Destroy(child.gameObject);
                foreach (var component in gameObject.components.ToList()) Destroy(component);
            }
            else if (o is MonoBehaviour behaviour) behaviour.Destroyed();
            if (o is Transform transform) transform.parent = null;
            o.destroyed = true;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new();
        public Transform transform => (Transform)components[0];

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            this.components.Add(new Transform());
            if (components.Contains(typeof(RectTransform))) this.components[0] = new RectTransform();
            transform.gameObject = this;
            foreach (var type in components.Where(type => type != typeof(RectTransform))) AddComponent(type);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            MonoBehaviour.Created(component);
            return component;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault(c => c);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

        internal Component Copy(GameObject owner)
        {
            var copy = (Component)MemberwiseClone();
            copy.gameObject = owner;
            return copy;
        }
    }

    public class Transform : Component
    {
        Transform parentTransform;
        internal readonly List<Transform> children = new();
        public Vector3 position;
        public IEnumerable<Transform> Children => children;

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

    public class RectTransform : Transform { }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
    }

    /// <summary>
    /// Awake runs when the component is added, Start before the next frame (an IEnumerator Start
    /// as a coroutine), OnDisable and OnDestroy when it is destroyed. `yield return null` waits one
    /// frame.
    /// </summary>
    public class MonoBehaviour : Component
    {
        static readonly List<MonoBehaviour> starting = new();
        static readonly List<Coroutine> running = new();

        internal static void Created(Component component)
        {
            if (component is not MonoBehaviour behaviour) return;
            behaviour.Send("Awake");
            starting.Add(behaviour);
        }

        object Send(string message) => GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public
            | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);

        internal void Destroyed()
        {
            starting.Remove(this);
            Send("OnDisable");
            StopAllCoroutines();
            Send("OnDestroy");
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine { owner = this, routine = routine };
            running.Add(coroutine);
            Step(coroutine);
            return coroutine;
        }

        public void StopAllCoroutines() => running.RemoveAll(coroutine => coroutine.owner == this);

        static void Step(Coroutine coroutine)
        {
            if (!running.Contains(coroutine)) return;
            try { if (coroutine.routine.MoveNext()) return; }
            catch (Exception exception) { Console.Error.WriteLine(exception); }
            running.Remove(coroutine);
        }

        /// <summary>Runs one frame; returns false once nothing is left to start or resume.</summary>
        public static bool RunFrame()
        {
            var resumed = running.ToList();
            foreach (var behaviour in starting.ToList())
            {
                starting.Remove(behaviour);
                if (behaviour && behaviour.Send("Start") is IEnumerator routine) behaviour.StartCoroutine(routine);
            }
            foreach (var coroutine in resumed) Step(coroutine);
            return running.Count > 0 || starting.Count > 0;
        }
    }

    public class ScriptableObject : Object { }

    public struct Vector2(float x, float y)
    {
        public float x = x, y = y;
        public static Vector2 zero => default;
    }

    public struct Vector3(float x, float y, float z)
    {
        public float x = x, y = y, z = z;
    }

    public struct Quaternion
    {
        public static Quaternion identity => default;
    }

    public struct Color(float r, float g, float b, float a = 1f)
    {
        public float r = r, g = g, b = b, a = a;
        public static Color white => new(1f, 1f, 1f);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    public static class Time
    {
        /// <summary>
        /// The clock starts when Time is first used, whereas Unity counts from the start of the
        /// game.
        /// </summary>
        static readonly Stopwatch clock = Stopwatch.StartNew();
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
    }

    public enum SystemLanguage { Chinese, ChineseSimplified, ChineseTraditional, English, Unknown }

    public static class Application
    {
        /// <summary>
        /// The language is taken from the .NET current culture name, whereas Unity reports the
        /// operating system's language.
        /// </summary>
        public static SystemLanguage systemLanguage => CultureInfo.CurrentCulture.Name switch
        {
            "zh" => SystemLanguage.Chinese,
            var name when name.StartsWith("zh-Hant") || name is "zh-TW" or "zh-HK" or "zh-MO" => SystemLanguage.ChineseTraditional,
            var name when name.StartsWith("zh-") => SystemLanguage.ChineseSimplified,
            var name when name.StartsWith("en") || name == "" => SystemLanguage.English,
            _ => SystemLanguage.Unknown
        };
    }
}

namespace UnityEngine.Localization
{
    public class Locale { }

    /// <summary>A localized text whose "{name}" placeholders take the named members of the arguments.</summary>
    public class LocalizedString(string format)
    {
        /// <summary>
        /// The locale argument is ignored and the text is fixed at construction, whereas Unity
        /// Localization looks the string up in the given locale's table.
        /// </summary>
        public string GetLocalizedString(object[] arguments, Locale locale) =>
            System.Text.RegularExpressions.Regex.Replace(format, @"\{(\w+)\}", match => arguments
                .Select(argument => argument?.GetType().GetProperty(match.Groups[1].Value)?.GetValue(argument))
                .FirstOrDefault(value => value != null)?.ToString() ?? match.Value);
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { Left, MidlineLeft, MidlineRight }

    public class TextMeshProUGUI : UnityEngine.MonoBehaviour
    {
        public string text = "";
        public UnityEngine.Color color = UnityEngine.Color.white;
        public TextAlignmentOptions alignment;
        public bool isRightToLeftText;
    }
}
