// Stand-in for UnityEngine's object model and player loop, for running the plugin outside the game
// (see README). There is no native engine: objects, components, messages, coroutines and the frame
// loop are plain C#, and the game stand-in drives the frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }

    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        static int _lastInstanceId;
        internal static readonly List<Object> Live = new List<Object>();
        readonly int _instanceId = ++_lastInstanceId;
        string _name = "";
        internal bool Destroyed;

        protected Object()
        {
            Live.Add(this);
        }

        public virtual string name
        {
            get => _name;
            set => _name = value ?? "";
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _instanceId;

        public static void Destroy(Object obj)
        {
            // Unity puts off destruction to the end of the frame. Here the object is gone at once,
            // so any later read in the same frame already finds it equal to null.
            if (!(obj is null) && !obj.Destroyed)
                obj.OnDestroy();
        }

        internal virtual void OnDestroy()
        {
            Destroyed = true;
            Live.Remove(this);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            // Unity acts only on a root object and warns for any other. Here a child, or a
            // component on a child, marks the root of its hierarchy instead.
            GameObject gameObject = target as GameObject ?? (target as Component)?.gameObject;
            if (gameObject != null)
                gameObject.transform.root.gameObject.KeptOnLoad = true;
        }

        /// <summary>
        /// sortMode is ignored and results come in creation order. Unity's default leaves out
        /// inactive GameObjects, but here they are still returned, because the filter drops only
        /// components.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
            => FindObjectsByType(typeof(T), sortMode).Cast<T>().ToArray();

        // Components on inactive GameObjects are left out, as Unity does by default.
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode)
            => Live.Where(o => type.IsInstanceOfType(o) && !(o is Component c && !c.gameObject.activeInHierarchy)).ToArray();

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.Destroyed;
            bool bNull = b is null || b.Destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other is null && Destroyed;

        public override int GetHashCode() => _instanceId;

        public override string ToString() => name;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        internal bool KeptOnLoad;
        bool _activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = (Transform)AddComponent(typeof(Transform));
        }

        public Transform transform { get; }

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy => !Destroyed && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes. Unity would call OnEnable or OnDisable on the behaviours and stop
        /// their coroutines, which does not happen here.
        /// </summary>
        public void SetActive(bool value) => _activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // Awake runs at once, before AddComponent returns.
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            Components.Add(component);
            // Unity calls OnEnable right after Awake and Start before the first Update. Neither is
            // ever sent here: the loop sends only Awake, Update and OnGUI.
            if (component is MonoBehaviour behaviour)
                PlayerLoop.SendMessage(behaviour, "Awake");
            return component;
        }

        public static GameObject Find(string name)
            => Live.OfType<GameObject>().FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        internal override void OnDestroy()
        {
            base.OnDestroy();
            Transform[] children = Live.OfType<Transform>().Where(t => ReferenceEquals(t.parent, transform)).ToArray();
            foreach (Component component in Components.ToArray())
                Destroy(component);
            foreach (Transform child in children)
                Destroy(child.gameObject);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        internal override void OnDestroy()
        {
            base.OnDestroy();
            gameObject.Components.Remove(this);
        }
    }

    public sealed class Transform : Component
    {
        public Transform parent { get; set; }

        public Transform root => parent == null ? this : parent.root;
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;

        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> Coroutines = new List<Coroutine>();

        // The routine runs at once up to its first yield, then once a frame.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine);
            Coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            routine.Done = true;
            Coroutines.Remove(routine);
        }
    }

    public sealed class Coroutine
    {
        readonly Stack<IEnumerator> _routines = new Stack<IEnumerator>();
        AsyncOperation _waitingFor;
        internal bool Done;
        // A routine started during a frame has run to its first yield and resumes the frame after.
        internal readonly int StartFrame = Time.frameCount;

        internal Coroutine(IEnumerator routine) => _routines.Push(routine);

        // A yielded IEnumerator runs nested; a yielded AsyncOperation is waited for; anything
        // else waits for the next frame.
        internal void Step()
        {
            try
            {
                while (!Done)
                {
                    if (_waitingFor != null)
                    {
                        if (!_waitingFor.isDone) return;
                        _waitingFor = null;
                    }
                    IEnumerator top = _routines.Peek();
                    if (!top.MoveNext())
                    {
                        _routines.Pop();
                        Done = _routines.Count == 0;
                        continue;
                    }
                    if (top.Current is IEnumerator nested)
                        _routines.Push(nested);
                    else
                    {
                        _waitingFor = top.Current as AsyncOperation;
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Done = true;
                Console.WriteLine("Exception in coroutine: " + ex);
            }
        }
    }

    public class AsyncOperation
    {
        public bool isDone { get; internal set; }
    }

    /// <summary>
    /// The frame loop that the game stand-in calls: each frame moves game time and audio on, calls
    /// Update on every live, enabled MonoBehaviour, steps the coroutines, then calls OnGUI.
    /// </summary>
    public static class PlayerLoop
    {
        public const float FrameSeconds = 1f / 60f;
        static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Destroys every object and sets time, input and settings back to a fresh start.</summary>
        public static void Reset()
        {
            foreach (Object obj in Object.Live.ToArray())
                Object.Destroy(obj);
            Time.Reset();
            Input.Reset();
            GUI.Reset();
            PlayerPrefs.DeleteAll();
            AudioListener.pause = false;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            SceneManagement.SceneManager.LoadScene("");
        }

        public static void RunFrame()
        {
            Time.Advance(FrameSeconds);
            Input.BeginFrame();
            foreach (AudioSource source in Object.Live.OfType<AudioSource>().ToArray())
                source.Advance(FrameSeconds);
            MonoBehaviour[] behaviours = Object.Live.OfType<MonoBehaviour>().ToArray();
            foreach (MonoBehaviour behaviour in behaviours)
                if (!behaviour.Destroyed && behaviour.isActiveAndEnabled)
                    SendMessage(behaviour, "Update");
            foreach (MonoBehaviour behaviour in behaviours)
            {
                foreach (Coroutine coroutine in behaviour.Coroutines.ToArray())
                    if (!behaviour.Destroyed && behaviour.gameObject.activeInHierarchy && coroutine.StartFrame != Time.frameCount)
                        coroutine.Step();
                behaviour.Coroutines.RemoveAll(c => c.Done);
            }
            GUI.BeginFrame();
            foreach (MonoBehaviour behaviour in behaviours)
                if (!behaviour.Destroyed && behaviour.isActiveAndEnabled)
                    SendMessage(behaviour, "OnGUI");
            GUI.EndFrame();
        }

        internal static void SendMessage(MonoBehaviour behaviour, string message)
        {
            Type type = behaviour.GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(type, message)] = method;
            }
            try
            {
                method?.Invoke(behaviour, null);
            }
            catch (TargetInvocationException ex)
            {
                Console.WriteLine("Exception in " + type.Name + "." + message + ": " + ex.InnerException);
            }
        }
    }
}
